using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
    // one protected region with all of its handlers
    public class TryBlock
    {
        private readonly BetterExceptionHandler[] _handlers;

        public TryBlock(BetterExceptionHandler[] handlers)
        {
            _handlers = handlers;
            var first = handlers[0].Handler;
            TryRange = first.TryStart.CreateRange(first.TryEnd.Previous);
            EntireRange = first.TryStart.CreateRange(handlers[handlers.Length - 1].Range.End);
        }

        public InstructionRange TryRange { get; }

        // the try block through the end of its last handler
        public InstructionRange EntireRange { get; }

        public IEnumerable<BetterExceptionHandler> Catches => _handlers.Where(h => h.Handler.IsCatch());

        public BetterExceptionHandler Finally => _handlers.FirstOrDefault(h => h.Handler.IsFinally());

        public IEnumerable<BetterExceptionHandler> RethrownOnlyCatches => Catches.Where(h => h.Handler.IsRethrowOnlyCatch());

        public bool HasCatches => Catches.Any();

        public bool HasEmptyTry => TryRange.Sequence.All(i => i.IsNoOp() || i.IsLeave() && i.Operand == EntireRange.End.Next);

        public bool HasEmptyFinally => Finally != null && Finally.Range.Sequence.All(i => i.IsNoOp() || i.OpCode.Code == Code.Endfinally);

        public bool TryEndsWithLeave => TryRange.End.IsLeave();

        public bool Contains(Instruction ins) => EntireRange.Contains(ins);

        public IEnumerable<TryBlock> InnerBlocks(TryBlock[] others) => others.Where(b => b != this && Encloses(this, b));

        public IEnumerable<TryBlock> OuterBlocks(TryBlock[] others) => others.Where(b => b != this && Encloses(b, this));

        public bool InnerOrOuter(TryBlock other) => Encloses(this, other) || Encloses(other, this);

        private static bool Encloses(TryBlock outer, TryBlock inner) =>
            outer.Contains(inner.EntireRange.Start) && outer.Contains(inner.EntireRange.End);
    }
}
