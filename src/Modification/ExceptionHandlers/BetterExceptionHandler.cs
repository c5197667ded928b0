using System.Linq;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
    // a handler with its handler block as a range (HandlerEnd is exclusive, null at the body's end)
    public class BetterExceptionHandler
    {
        public readonly ExceptionHandler Handler;
        public readonly InstructionRange Range;

        public BetterExceptionHandler(ExceptionHandler handler)
        {
            Handler = handler;
            Range = handler.HandlerStart.CreateRange(handler.HandlerEnd?.Previous ?? LastOf(handler.HandlerStart));
        }

        private static Instruction LastOf(Instruction ins)
        {
            while (ins.Next != null)
                ins = ins.Next;
            return ins;
        }
    }

    public static class ExceptionHandlerUtils
    {
        public static BetterExceptionHandler[] CreateBetterHandlers(Collection<ExceptionHandler> handlers)
        {
            return handlers.Select(h => new BetterExceptionHandler(h)).ToArray();
        }
    }
}
