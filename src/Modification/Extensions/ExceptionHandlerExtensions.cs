/*
 * Extension helpers over Mono.Cecil exception handlers: they wrap handlers as
 * StatsExceptionHandler objects, test a handler's kind, spot a catch that only rethrows, and pass
 * a handler collection to ExceptionHandlerUtils to build a BetterExceptionHandler array.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stats;
using Mono.Collections.Generic;
using Mono.Linker;
using Debug = System.Diagnostics.Debug;

namespace AlreTro.Modification.Extensions
{
	public static class ExceptionHandlerExtensions
	{
		public static StatsExceptionHandler ToStats(this ExceptionHandler handler)
		{
			return new StatsExceptionHandler(handler);
		}

		public static IEnumerable<StatsExceptionHandler> ToStats(this IEnumerable<ExceptionHandler> handlers)
		{
			// Select is deferred, so the wrappers are built anew on each enumeration of the
			// result.
			return handlers.Select(ToStats);
		}

		public static bool IsRethrowOnlyCatch(this ExceptionHandler handler)
		{
			if (handler.HandlerType != ExceptionHandlerType.Catch)
				return false;

			// The catch body's first instruction must pop the caught exception and the next must
			// rethrow it; the null check covers a handler that starts at the last instruction.
			return (handler.HandlerStart.OpCode.Code == Code.Pop && handler.HandlerStart.Next != null &&
				handler.HandlerStart.Next.OpCode.Code == Code.Rethrow);
		}

		public static bool IsFinally(this ExceptionHandler handler)
		{
			return handler.HandlerType == ExceptionHandlerType.Finally;
		}

		public static bool IsCatch(this ExceptionHandler handler)
		{
			return handler.HandlerType == ExceptionHandlerType.Catch;
		}

		public static bool IsFilter(this ExceptionHandler handler)
		{
			return handler.HandlerType == ExceptionHandlerType.Filter;
		}

		public static BetterExceptionHandler[] ToBetterHandlers(this Collection<ExceptionHandler> handlers)
		{
			return ExceptionHandlerUtils.CreateBetterHandlers(handlers);
		}
	}
}
