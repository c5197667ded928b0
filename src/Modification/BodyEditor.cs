/*
 * Collects edits to one method body and applies them later as a batch. Each public edit method
 * only wraps its arguments in an action object and appends it to a pending list. The body stays
 * unchanged until Apply runs the actions in the order they were queued. Apply then records them
 * with the link context's modification tracker, validates the resulting instructions and exception
 * handlers, clears the list and notifies the owning modification context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification
{
    public class BodyEditor : IDisposable
    {
        /// <summary>
        /// Taken from the context's method at construction; Apply passes this body's method to each
        /// action, and ValidateBody walks this body's instructions and handlers.
        /// </summary>
        private readonly MethodBody _body;
        private readonly UnityLinkContext _context;
        /// <summary>
        /// Feature name stored with each applied or aborted batch that Apply records.
        /// </summary>
        private readonly string _associatedFeature;
        /// <summary>
        /// Receives ChangesApplied only after a batch has been applied, recorded and validated.
        /// </summary>
        private readonly MethodModificationContext.IPrivateContextCallbacks _modificationContextCallbacks;
        /// <summary>
        /// Edits in queue order; Apply runs them one after another on the same method, so later
        /// actions see the body as changed by earlier ones.
        /// </summary>
        private readonly List<IModificationAction> _pendingModifications = new List<IModificationAction>();

        public BodyEditor(MethodModificationContext modificationContext, string associatedFeature, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            _body = modificationContext.Method.Body;
            _context = modificationContext.Context;
            _associatedFeature = associatedFeature;
            _modificationContextCallbacks = callbacks;
        }

        public void RemoveInstructionCollection(IEnumerable<Instruction> collection, Instruction newBranchTarget = null)
        {
            // The instructions are put into an array and turned into ranges, and each range is
            // queued as its own removal with the same branch target.
            RemoveRangeCollection(collection.ToArray().ToRanges(), newBranchTarget);
        }

        public void RemoveRangeCollection(IEnumerable<InstructionRange> collection, Instruction newBranchTarget = null)
        {
            foreach (var range in collection)
                RemoveRange(range, newBranchTarget);
        }

        public void RemoveRange(Instruction start, Instruction end, Instruction newBranchTarget = null)
        {
            // This and the other start/end overloads build an InstructionRange with CreateRange
            // and delegate to the matching range overload.
            RemoveRange(start.CreateRange(end), newBranchTarget);
        }

        public void RemoveRange(InstructionRange range, Instruction newBranchTarget = null)
        {
            // Only queues the removal; the body is untouched until Apply runs it.
            _pendingModifications.Add(Actions.RemoveRange.Create(range, newBranchTarget));
        }

        public void Remove(Instruction ins, Instruction newBranchTarget = null)
        {
            _pendingModifications.Add(Actions.Remove.Create(ins, newBranchTarget));
        }

        public void Remove(VariableDefinition variable)
        {
            _pendingModifications.Add(RemoveLocal.Create(variable));
        }

        public void ReduceRange(Instruction start, Instruction end, OpCode replacementOpCode, object replacementOperand = null)
        {
            ReduceRange(start.CreateRange(end), replacementOpCode, replacementOperand);
        }

        public void ReduceRange(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacementOpCode, replacementOperand));
        }

        public void ReduceRange(Instruction start, Instruction end, ReplacementInstruction replacement)
        {
            ReduceRange(start.CreateRange(end), replacement);
        }

        public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
        }

        public void ReduceRange(Instruction start, Instruction end, Instruction replacement)
        {
            ReduceRange(start.CreateRange(end), replacement);
        }

        public void ReduceRange(InstructionRange range, Instruction replacement)
        {
            _pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
        }

        public void Replace(Instruction start, Instruction end, ReplacementInstruction[] replacementSequence)
        {
            Replace(start.CreateRange(end), replacementSequence);
        }

        public void Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(range, replacementSequence));
        }

        public void Replace(Instruction instruction, OpCode replacement)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
        }

        public void Replace(Instruction instruction, OpCode[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
        }

        public void Replace(Instruction instruction, ReplacementInstruction replacement)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
        }

        public void Replace(Instruction instruction, ReplacementInstruction[] replacementSequence)
        {
            _pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
        }

        public void ReplaceBody(ReplacementInstruction[] replacementSequence)
        {
            // Because actions run in queue order, edits queued before this one are applied to the
            // old body first, and edits queued after it act on the new body.
            _pendingModifications.Add(Actions.ReplaceBody.Create(_body, replacementSequence));
        }

        public void MakePublic(FieldDefinition field)
        {
            _pendingModifications.Add(Actions.MakePublic.Create(field));
        }

        // returns whether the body was modified
        public PassResult Apply()
        {
            // With nothing queued, nothing is recorded or validated and the change callback is not
            // raised.
            if (_pendingModifications.Count == 0)
            {
                return PassResult.NoneAvailable;
            }

            // Set to each action before its capture and apply steps, so if one of them throws,
            // this names the action that was in progress.
            IModificationAction failedAction = null;
            BaseAppliedAction capturedAction = null;

            // Read once, so capturing and abort recording follow the same setting for the whole
            // batch.
            var reportingEnabled = LinkerOptions.EnableReport;
            try
            {
                var applied = new List<BaseAppliedAction>();
                var methodWasModified = false;
                foreach (var mod in _pendingModifications)
                {
                    failedAction = mod;
                    if (reportingEnabled)
                        capturedAction = mod.CaptureAction();
                    mod.Apply(_body.Method);
                    // When reporting is off capturedAction stays null, so the recorded edit holds
                    // one null entry per action.
                    applied.Add(capturedAction);
                    methodWasModified = true;
                }

                // The batch is recorded before validation, so a batch that then fails ValidateBody
                // is still in the tracker.
                _context.ModificationTracker.Record(new AppliedBodyEdit(_body, _associatedFeature, applied.ToArray()));
                ValidateBody();

                // The list is cleared only after success, so a failed Apply leaves every action in
                // the pending list, including those already applied to the body.
                _pendingModifications.Clear();
                _modificationContextCallbacks.ChangesApplied();

                return methodWasModified ? PassResult.Modified : PassResult.NoneAvailable;
            }
            catch (AbortedEditException e)
            {
                // The abort is recorded only when reporting is on; the exception is rethrown
                // unchanged, and actions before the failed one remain applied.
                if (reportingEnabled)
                    _context.ModificationTracker.RecordAborted(new AbortedAction(_body, failedAction, _associatedFeature, capturedAction, e));
                throw;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Throws BadEditException on the first problem found: a branch without a target, a switch
        /// target unlinked from the body, or an exception handler with missing boundaries.
        /// </summary>
        private void ValidateBody()
        {
            foreach (var ins in _body.Instructions)
            {
                if (ins.IsBranch() && ins.Operand == null)
                {
                    throw new BadEditException($"Null operand on branch {ins} after editing {_body.Method}");
                }

                if (ins.IsSwitch())
                {
                    foreach (var target in (Instruction[])ins.Operand)
                    {
                        // An instruction with neither a previous nor a next neighbour is taken as
                        // removed from the body.
                        if (target.Next == null && target.Previous == null)
                        {
                            throw new BadEditException($"Switch instruction `{ins}` is still targeting an instrucion that was removed `{target}` after editing {_body.Method}");
                        }
                    }
                }
            }

            foreach (var handler in _body.ExceptionHandlers)
            {
                if (handler.TryStart == null)
                {
                    throw new BadEditException($"Null TryStart after editing {_body.Method}");
                }

                if (handler.TryEnd == null)
                {
                    throw new BadEditException($"Null TryEnd after editing {_body.Method}");
                }

                if (handler.HandlerStart == null)
                {
                    throw new BadEditException($"Null HandlerStart after editing {_body.Method}");
                }

                // A handler must be preceded by at least one instruction, so a handler that starts
                // at the body's first instruction is rejected.
                if (handler.HandlerStart.Previous == null)
                {
                    throw new BadEditException($"Null HandlerStart.Previous after editing {_body.Method}");
                }

                // A null HandlerEnd is accepted for finally handlers and for the last handler in
                // the list; any other handler must have an end.
                if (handler.HandlerEnd == null && handler.HandlerType != ExceptionHandlerType.Finally && handler != _body.ExceptionHandlers.Last())
                {
                    throw new BadEditException($"Null HandlerEnd after editing {_body.Method}");
                }
            }
        }
    }
}
