using System;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class EmptyScopeRemovalStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.EmptyScopeRemoval;
        protected override PassResult Process(Mono.Cecil.MethodDefinition method)
        {
            var all = Inspector.Scan.TryBlocks;

            foreach (var tryBlock in all)
            {
                var otherTryBlocks = all.Where(b => b != tryBlock).ToArray();

                if (tryBlock.HasEmptyTry && tryBlock.HasCatches)
                {
                    return RemoveEmptyTryWithCatches(tryBlock, otherTryBlocks);
                }

                if (tryBlock.HasEmptyFinally)
                {
                    return RemoveEmptyFinally(tryBlock, otherTryBlocks);
                }

                if (tryBlock.RethrownOnlyCatches.Any() && RemoveUnnecessaryCatchAndRethrows(tryBlock, otherTryBlocks))
                    return PassResult.Modified;
            }

            return PassResult.NoneAvailable;
        }

        PassResult RemoveEmptyTryWithCatches(TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            using (var pendingEdits = Edit())
            {
                if (CatchHasSharedLeave(tryBlock.Catches.Last(), otherTryBlocks))
                {
                    if (tryBlock.EntireRange.Start.Operand == tryBlock.EntireRange.End.Operand)
                    {
                        pendingEdits.RemoveRange(tryBlock.EntireRange.Start.Next, tryBlock.EntireRange.End);
                    }
                    else
                    {
                        throw new AbortedEditException("Don't know how to safely remove try/catch and leave the shared leave behind");
                    }
                }
                else
                {
                    pendingEdits.RemoveRange(tryBlock.EntireRange);
                }

                return pendingEdits.Apply();
            }
        }

        PassResult RemoveEmptyFinally(TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            using (var pendingEdits = Edit())
            {
                CheckAndAddTrailingNoOpRemovalIfNecessary(pendingEdits, tryBlock);
                CheckAndAddLeadingNoOpRemovalIfNecessary(pendingEdits, tryBlock, otherTryBlocks);
                pendingEdits.RemoveRange(tryBlock.Finally.Range);

                foreach (var otherLeave in tryBlock.TryRange.Sequence.Where(ins => ins.IsLeave()))
                {
                    if (otherLeave == tryBlock.TryRange.End)
                        continue;

                    // a leave in inner scope with sole one target out of 'our' try range would be valid:
                    // try { while (true) { goto OutsideOfOurTryRange; }}
                    // even a seemingly more complex case should work in empty finally case:
                    // try { while (true) { for (int i = 0; i < 1 /*AlwaysTrue*/; i++) { break; /*Target is out of our try scope*/ } } }
                    if (tryBlock.InnerBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave)))
                        continue;

                    if (!tryBlock.OuterBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave) && !b.Contains((Mono.Cecil.Cil.Instruction)otherLeave.Operand)))
                    {
                        // We could check Simulation here, to determine, if we may turn a leave to a branch safely (do not break stack simulation), but
                        // leaving with stack asserts changes the semantic, so if it's not just the empty finally, but possibly some
                        // empty catch or even something observing (is emptiness the final condition?), the method would not behave same anyway. Hence ignoring it.
                        var opCode = otherLeave.OpCode.Code == Code.Leave_S
                            ? OpCodes.Br_S
                            : OpCodes.Br;

                        pendingEdits.Replace(otherLeave, new ReplacementInstruction(opCode, otherLeave.Operand));
                    }
                }
                
                if (tryBlock.TryEndsWithLeave && !TryRangeHasSharedLeave(tryBlock, otherTryBlocks))
                {
                    pendingEdits.Remove(tryBlock.TryRange.End);
                }

                return pendingEdits.Apply();
            }
        }

        bool RemoveUnnecessaryCatchAndRethrows(TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            return false;
        }

        static bool CatchHasSharedLeave(BetterExceptionHandler handler, TryBlock[] otherBlocks)
        {
            return otherBlocks.Any(b => b.TryRange.End == handler.Range.End);
        }

        static bool TryRangeHasSharedLeave(TryBlock tryBlock, TryBlock[] otherBlocks)
        {
            if (otherBlocks.Length == 0)
                return false;

            var candidate = tryBlock.TryRange.End;

            if (!candidate.IsLeave())
                return false;

            // If our end target is the end target of another catch handler, assume there is a shared leave and don't remove
            if (otherBlocks.SelectMany(b => b.Catches).Where(h => h.Range.End == candidate).Any())
                return true;

            // If our try block ends in a leave whose target lies outside another try block
            // that does not end in a leave and is nested inside or around our block...
            var otherBlocksWithoutLeave = otherBlocks.Where(b => !b.TryEndsWithLeave);
            var leaveTarget = (Mono.Cecil.Cil.Instruction)candidate.Operand;
            if (otherBlocksWithoutLeave.Where(b => leaveTarget.IsOutsideOf(b) && b.InnerOrOuter(tryBlock)).Any())
                return true;

            return false;
        }

        void CheckAndAddTrailingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock)
        {
            if (tryBlock.TryRange.End.IsLeave() && tryBlock.TryRange.End.IsForwardUnconditionalBranch())
            {
                var noop = (Mono.Cecil.Cil.Instruction)tryBlock.TryRange.End.Operand;

                if (noop.IsNoOp())
                {
                    // If other instructions exist which branch to our no-op, don't remove
                    if (Inspector.Scan.TargetedBy(noop).Where(branch => !tryBlock.EntireRange.Contains(branch)).Any())
                        return;

                    pendingEdits.Remove(noop);
                }
            }
        }

        static void CheckAndAddLeadingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            var possibleNoopSharedByLeaveThatIsNoLongerNeeded = tryBlock.TryRange.Start.Previous;

            if (possibleNoopSharedByLeaveThatIsNoLongerNeeded != null && possibleNoopSharedByLeaveThatIsNoLongerNeeded.IsNoOp())
            {
                // There's a noop, but is it shared by a leave instruction? Could that leave be at all important? If so, don't remove.
                // There's other cases it could be required as well, leaving this code conservative. Leave instructions will be
                // removed by the simulation check that can xform leaves into branches that go as far up the exception tree as possible,
                // but that check won't catch cases of having an unnecessary nop, so this check exists to handle that case.
                if (otherTryBlocks.Where(b => b.TryRange.Contains(tryBlock.TryRange.Start) && !b.TryRange.Contains(possibleNoopSharedByLeaveThatIsNoLongerNeeded)).Any())
                    return;

                pendingEdits.Remove(possibleNoopSharedByLeaveThatIsNoLongerNeeded);
            }
        }
    }
}
