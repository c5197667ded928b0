using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace AlreTro.Modification.Extensions
{
    internal static class SmartILProcessorExtensions
    {
        public static SmartILProcessor GetSmartILProcessor(this MethodBody body)
        {
            return new SmartILProcessor(body);
        }
    }

    // Edits a body and keeps branches, switch tables and exception handlers on live instructions
    internal class SmartILProcessor
    {
        private static readonly Dictionary<string, OpCode> OpCodesByName = typeof(OpCodes)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Name);

        private readonly MethodBody _body;
        private readonly Collection<Instruction> _instructions;

        public SmartILProcessor(MethodBody body)
        {
            _body = body;
            _instructions = body.Instructions;
        }

        public void RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            var removed = Locate(range, out var index);
            if (removed == null)
                return;

            var next = range.End.Next;
            if (newBranchTarget != null && (removed.Contains(newBranchTarget) || !_instructions.Contains(newBranchTarget)))
                throw new AbortedEditException($"New branch target `{newBranchTarget}` is not part of {_body.Method} after the removal");

            Retarget(removed, newBranchTarget ?? next);
            foreach (var handler in _body.ExceptionHandlers)
            {
                if (removed.Contains(handler.TryStart)) handler.TryStart = next;
                if (removed.Contains(handler.TryEnd)) handler.TryEnd = next;
                if (removed.Contains(handler.HandlerStart)) handler.HandlerStart = next;
                if (removed.Contains(handler.HandlerEnd)) handler.HandlerEnd = next;
                if (handler.FilterStart != null && removed.Contains(handler.FilterStart)) handler.FilterStart = next;
            }

            for (var i = 0; i < removed.Count; i++)
                _instructions.RemoveAt(index);

            DropEmptyHandlers();
            FixShortBranches();
        }

        public void Replace(Instruction instruction, ReplacementInstruction[] replacementSequence)
        {
            Replace(instruction.CreateRange(instruction), replacementSequence);
        }

        // The first new instruction takes the place of the range's start, so every reference to it stays valid
        public void Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            if (replacementSequence.Length == 0)
            {
                RemoveRange(range, null);
                return;
            }

            var removed = Locate(range, out var index);
            if (removed == null)
                throw new AbortedEditException($"Cannot replace `{range.Start}`, it is no longer part of {_body.Method}");

            var start = range.Start;
            removed.Remove(start);
            if (_body.ExceptionHandlers.Any(h => Bounds(h).Any(removed.Contains)))
                throw new UnsupportedEditException($"Replacing a range that crosses an exception handler boundary in {_body.Method}");

            Retarget(removed, start);
            for (var i = 0; i < removed.Count; i++)
                _instructions.RemoveAt(index + 1);

            Assign(start, replacementSequence[0]);
            for (var i = 1; i < replacementSequence.Length; i++)
                _instructions.Insert(index + i, Create(replacementSequence[i]));

            FixShortBranches();
        }

        public void ReplaceBody(ReplacementInstruction[] replacementSequence)
        {
            _body.ExceptionHandlers.Clear();
            _instructions.Clear();
            foreach (var replacement in replacementSequence)
                _instructions.Add(Create(replacement));

            // Nothing refers to the old locals or the old sequence points anymore
            if (!_instructions.Any(i => i.Operand is VariableDefinition))
                _body.Variables.Clear();
            var debug = _body.Method.DebugInformation;
            debug.SequencePoints.Clear();
            debug.Scope = null;

            FixShortBranches();
        }

        private HashSet<Instruction> Locate(InstructionRange range, out int index)
        {
            var sequence = range.Sequence.ToArray();
            index = _instructions.IndexOf(sequence[0]);
            if (index < 0 && !sequence.Any(_instructions.Contains))
                return null;

            for (var i = 0; i < sequence.Length; i++)
            {
                if (index < 0 || index + i >= _instructions.Count || _instructions[index + i] != sequence[i])
                    throw new AbortedEditException($"The range `{range.Start}` - `{range.End}` is no longer contiguous in {_body.Method}");
            }

            return new HashSet<Instruction>(sequence);
        }

        private void Retarget(HashSet<Instruction> removed, Instruction newTarget)
        {
            var targeted = new List<TargetedInstruction>();
            foreach (var ins in _instructions)
            {
                if (removed.Contains(ins))
                    continue;

                if (ins.Operand is Instruction target && removed.Contains(target))
                    targeted.Add(TargetedInstruction.Create(ins, target, -1, null));

                if (ins.Operand is Instruction[] targets)
                {
                    for (var i = 0; i < targets.Length; i++)
                    {
                        if (removed.Contains(targets[i]))
                            targeted.Add(TargetedInstruction.Create(ins, targets[i], i, targets));
                    }
                }
            }

            if (targeted.Count > 0 && newTarget == null)
                throw new AbortedEditException($"`{targeted[0].TargetedBy}` would have nothing left to branch to in {_body.Method}");

            foreach (var t in targeted)
                t.Update(newTarget);
        }

        // A handler goes when its try or its handler block is gone; with no try left its remaining code is dead too
        private void DropEmptyHandlers()
        {
            foreach (var handler in _body.ExceptionHandlers.ToArray())
            {
                var handlerStart = handler.FilterStart ?? handler.HandlerStart;
                var handlerGone = handler.HandlerStart == handler.HandlerEnd || handler.FilterStart != null && handler.FilterStart == handler.HandlerStart;
                if (handler.TryStart != handler.TryEnd && !handlerGone)
                    continue;

                _body.ExceptionHandlers.Remove(handler);
                if (handlerStart != handler.HandlerEnd && _instructions.Contains(handlerStart))
                    RemoveRange(handlerStart.CreateRange(handler.HandlerEnd?.Previous ?? _instructions[_instructions.Count - 1]), null);
            }
        }

        private static IEnumerable<Instruction> Bounds(ExceptionHandler h)
        {
            return new[] {h.TryStart, h.TryEnd, h.HandlerStart, h.HandlerEnd, h.FilterStart}.Where(i => i != null);
        }

        // Edits can push a short branch out of its range: such branches take their long form
        private void FixShortBranches()
        {
            var changed = true;
            while (changed)
            {
                changed = false;
                var offset = 0;
                foreach (var ins in _instructions)
                {
                    ins.Offset = offset;
                    offset += ins.GetSize();
                }

                foreach (var ins in _instructions)
                {
                    if (ins.OpCode.OperandType != OperandType.ShortInlineBrTarget)
                        continue;

                    var delta = ((Instruction)ins.Operand).Offset - (ins.Offset + ins.GetSize());
                    if (delta < sbyte.MinValue || delta > sbyte.MaxValue)
                    {
                        ins.OpCode = OpCodesByName[ins.OpCode.Name.Substring(0, ins.OpCode.Name.Length - 2)];
                        changed = true;
                    }
                }
            }
        }

        private Instruction Create(ReplacementInstruction replacement)
        {
            var ins = Instruction.Create(OpCodes.Nop);
            Assign(ins, replacement);
            return ins;
        }

        // An int operand on a local or argument opcode is an index (e.g. from the address form of ldloc.0)
        private void Assign(Instruction ins, ReplacementInstruction replacement)
        {
            var operand = replacement.Operand;
            if (operand is int index)
            {
                switch (replacement.OpCode.OperandType)
                {
                    case OperandType.InlineVar:
                    case OperandType.ShortInlineVar:
                        operand = _body.Variables[index];
                        break;
                    case OperandType.InlineArg:
                    case OperandType.ShortInlineArg:
                        var method = _body.Method;
                        operand = !method.HasThis ? method.Parameters[index] : index == 0 ? _body.ThisParameter : method.Parameters[index - 1];
                        break;
                }
            }

            ins.OpCode = replacement.OpCode;
            ins.Operand = operand;
        }
    }
}
