/*
 * Removes code that a forward conditional branch can never reach once its outcome is known. For
 * the first branch whose path is known, Process deletes the instructions feeding the branch, then
 * asks EvaluateUnreachable for the ranges no longer reached. In EvaluateUnreachable,
 * UnreachablePaths blocks the edges the branch will not take, Inspector.Follow collects the
 * instructions still reached, and CollectUnmarkedSequences groups the rest into contiguous ranges.
 * Only one branch is rewritten per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class UnreachableBranchRemovalStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature
        {
            get { return Feature.UnreachableBranchRemoval; }
        }

        protected override PassResult Process(MethodDefinition method)
        {
            var knownBranches = Inspector.BranchEvaluator.EvaluateForwardConditionalBranches()
                .Where(b => b.IsPathKnown).ToArray();

            if (knownBranches.Length == 0)
            {
                return PassResult.NoneAvailable;
            }

            using (var editor = Edit())
            {
                foreach (var evaluation in knownBranches)
                {
                    InstructionRange[] unreachableSequences = EvaluateUnreachable(evaluation);

                    // ExtraInstructions are stripped only from the front of each unreachable
                    // range. For a range [a, b, c] with {a}, only [b, c] is removed; with {b} the
                    // whole range is removed, because SkipWhile drops only a leading run.
                    var extraInst = evaluation.StackItem.ExtraInstructions;

                    //Remove Inst Leading to the Branch
                    editor.RemoveInstructionCollection(evaluation.StackItem.AllInstructions, evaluation.DeterminedPath.Next);
                    foreach (var unreachable in unreachableSequences)
                    {
                        InstructionRange rangeToRemove = unreachable;
                        if (extraInst?.Count > 0)
                        {
                            rangeToRemove =
                                new InstructionRange(unreachable.Sequence.SkipWhile(ins => extraInst.Contains(ins)).ToArray());
                        }
                        editor.RemoveRange(rangeToRemove, evaluation.DeterminedPath.Next);
                    }
                    // Applies after the first branch, so any other known branches wait for a later
                    // pass over the rewritten body.
                    return editor.Apply();
                }
            }

            return PassResult.NoneAvailable;
        }

        private InstructionRange[] EvaluateUnreachable(BranchEvaluationResult evaluationResult)
        {
            // Only a branch with a determined path has other paths to rule out.
            if (!evaluationResult.IsPathKnown) throw new ArgumentException();

            var unreachablePaths = new UnreachablePaths(evaluationResult);

            var marked = Inspector.Follow(unreachablePaths.ShouldFollow);

            return CollectUnmarkedSequences(evaluationResult.Body, marked);
        }

        private class UnreachablePaths
        {
            private readonly BranchPath[] _unreachable;

            public UnreachablePaths(BranchEvaluationResult evaluationResult)
            {
                _unreachable = UnreachablePathsFor(evaluationResult).ToArray();
            }

            /// <summary>
            /// Follow stops at an edge only when it leaves the branch instruction toward one of the
            /// paths not taken; it follows every other edge.
            /// </summary>
            public bool ShouldFollow(Instruction source, Instruction next)
            {
                return Contains(source, next) == false;
            }

            public bool Contains(Instruction source, Instruction next)
            {
                return _unreachable.Any(path => path.Branch == source && path.Next == next);
            }

            private static IEnumerable<BranchPath> UnreachablePathsFor(BranchEvaluationResult branchEvalResult)
            {
                // Every path of the branch except the determined one counts as unreachable.
                return branchEvalResult.BranchInstruction.AllPaths.Where(p => p != branchEvalResult.DeterminedPath);
            }
        }

        private static InstructionRange[] CollectUnmarkedSequences(MethodBody body,
            HashSet<Instruction> marked)
        {
            // When every instruction was reached, nothing is returned; this relies on marked
            // holding only instructions of this body.
            if (body.Instructions.Count == marked.Count)
            {
                return new InstructionRange[0];
            }

            List<InstructionRange> sequences = new List<InstructionRange>();

            List<Instruction> collection = new List<Instruction>();

            // Walks in body order and closes a range at each reached instruction. For instructions
            // i0 to i5 with i0, i1 and i4 reached, the result is [i2, i3] and then [i5].
            foreach (Instruction originInst in body.Instructions)
            {
                if (!marked.Contains(originInst))
                {
                    collection.Add(originInst);
                    continue;
                }

                if (collection.Count > 0)
                {
                    sequences.Add(new InstructionRange(collection.ToArray()));
                    collection.Clear();
                }
            }

            if (collection.Count > 0)
            {
                sequences.Add(new InstructionRange(collection.ToArray()));
            }

            return sequences.ToArray();
        }
    }
}
