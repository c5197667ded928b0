/*
 * Wraps a stack item that feeds a branch instruction and exposes its one or two load operands in
 * two ways. For removal, each load must carry an instruction, or an InvalidOperationException is
 * thrown. For comparison, a load is swapped for a better-known equivalent. The public constructor
 * builds a BranchDetails over the underlying item, then the private one creates a
 * BranchInspections that points back to this object. GetInspectionsForBase hands that same
 * inspections object to the base class.
 */
using System;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    public class BranchStackItem : DetailedStackItem
    {
        public readonly BranchDetails Details;
        private readonly BranchInspections _inspections;

        public BranchStackItem(IBodyInspector inspector, BranchInstruction branchInstruction, StackItem underlying) :
            this(inspector, underlying, new BranchDetails(branchInstruction, underlying))
        {
        }

        private BranchStackItem(IBodyInspector inspector, StackItem underlying, BranchDetails details) : base(underlying)
        {
            Details = details;
            _inspections = new BranchInspections(inspector, underlying, this);
        }

        public BranchInspections Inspections => _inspections;

        protected override StackItemInspections GetInspectionsForBase()
        {
            return _inspections;
        }

        public class BranchDetails
        {
            public readonly BranchInstruction BranchInstruction;
            private readonly StackItem _stackItem;

            public BranchDetails(BranchInstruction branchInstruction, StackItem stackItem)
            {
                BranchInstruction = branchInstruction;
                _stackItem = stackItem;
            }

            /// <summary>
            /// True only when the underlying item has exactly two loads.
            /// </summary>
            public bool HasLd2 => _stackItem.Loads.Count == 2;

            /// <summary>
            /// With two loads, both must carry an instruction; otherwise only the first load is
            /// checked, so an empty Loads list would throw when indexed.
            /// </summary>
            public bool BothLoadsHaveInstructions => HasLd2 ? _stackItem.Loads[0].HasInstruction && _stackItem.Loads[1].HasInstruction : _stackItem.Loads[0].HasInstruction;

            public StackItem Ld1ForRemove => GetForRemove(0);

            public StackItem Ld2ForRemove => GetForRemove(1);

            /// <summary>
            /// Returns the load at the index unchanged; a load without an instruction cannot be
            /// removed, so the call throws instead.
            /// </summary>
            private StackItem GetForRemove(int index)
            {
                var underlying = _stackItem.Loads[index];
                if (!underlying.HasInstruction)
                {
                    throw new InvalidOperationException();
                }

                return underlying;
            }
        }

        public class BranchInspections : StackItemInspections
        {
            public BranchInspections(IBodyInspector inspector, StackItem underlying, BranchStackItem branchStackItem) : base(
                inspector, underlying, branchStackItem)
            {
            }

            public StackItem Ld1ForCompare => GetForCompare(0);
            public StackItem Ld2ForCompare => GetForCompare(1);

            /// <summary>
            /// A load without an instruction, or a constant load, is returned as is. A
            /// LoadStackItem is replaced by its best-known item when one exists. If the result is a
            /// dup, the dup's original is returned, so both copies compare as one value.
            /// </summary>
            private StackItem GetForCompare(int index)
            {
                var underlying = _underlying.Loads[index];
                if (!underlying.HasInstruction)
                {
                    return underlying;
                }

                var adjustedUnderlying = underlying;

                if (underlying.Item.IsLoadConstant())
                {
                    return adjustedUnderlying;
                }

                if (adjustedUnderlying is LoadStackItem innerLoadStackItem)
                {
                    var bestKnown = innerLoadStackItem.Inspections.BestKnownStackItem;
                    if (bestKnown != null)
                    {
                        adjustedUnderlying = bestKnown;
                    }
                }

                if (adjustedUnderlying is DupStackItem underlyingDup)
                {
                    return underlyingDup.Details.Original;
                }

                return adjustedUnderlying;
            }
        }
    }
}
