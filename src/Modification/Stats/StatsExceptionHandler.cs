/*
 * Captures an exception handler's try, handler and filter boundaries as StatsInstruction values
 * together with its kind, and prints them on one line.
 */
using System.Text;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stats
{
    public class StatsExceptionHandler
    {
        public readonly StatsInstruction TryStart;
        public readonly StatsInstruction TryEnd;
        public readonly StatsInstruction HandlerStart;
        public readonly StatsInstruction HandlerEnd;
        public readonly StatsInstruction FilterStart;
        public readonly ExceptionHandlerType HandlerType;

        public StatsExceptionHandler(StatsInstruction tryStart, StatsInstruction tryEnd, StatsInstruction handlerStart, StatsInstruction handlerEnd, StatsInstruction filterStart, ExceptionHandlerType handlerType)
        {
            TryStart = tryStart;
            TryEnd = tryEnd;
            HandlerStart = handlerStart;
            HandlerEnd = handlerEnd;
            FilterStart = filterStart;
            HandlerType = handlerType;
        }

        /// <summary>
        /// Builds the snapshot from a live handler by converting each of its five boundary
        /// instructions with ToStats.
        /// </summary>
        public StatsExceptionHandler(ExceptionHandler existingHandler) : this(
            existingHandler.TryStart.ToStats(),
            existingHandler.TryEnd.ToStats(),
            existingHandler.HandlerStart.ToStats(),
            existingHandler.HandlerEnd.ToStats(),
            existingHandler.FilterStart.ToStats(),
            existingHandler.HandlerType
        )
        {
        }

        /// <summary>
        /// Prints the kind, the try range, then the handler start and end. A filter handler shows
        /// its filter start in place of the handler start, and a null HandlerEnd is printed as End
        /// of Body.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(HandlerType);
            builder.Append(" - Try: ");
            builder.Append(TryStart);
            builder.Append(" - ");
            builder.Append(TryEnd);
            builder.Append(" - Handler: ");
            if (HandlerType == ExceptionHandlerType.Filter)
            {
                builder.Append(FilterStart);
            }
            else
            {
                builder.Append(HandlerStart);
            }

            builder.Append(" - ");
            if (HandlerEnd == null)
            {
                builder.Append(" End of Body");
            }
            else
            {
                builder.Append(HandlerEnd);
            }

            return builder.ToString();
        }
    }
}
