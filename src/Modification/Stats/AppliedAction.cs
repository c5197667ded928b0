using System.Text;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    /// <summary>
    /// Tracks what actually happened to a given set of instruction, including additions, removals and exceptions
    /// </summary>
    internal class AppliedAction : BaseAppliedAction
    {
        public readonly StatsInstruction[] Adds;
        public readonly StatsInstruction[] Removes;
        public readonly StatsExceptionHandler[] ExceptionHandlerRemoves;

        public AppliedAction(IModificationAction action, StatsInstruction[] removes, StatsInstruction[] adds, StatsExceptionHandler[] exceptionHandlerRemoves)
            : base(action)
        {
            Removes = removes;
            Adds = adds;
            ExceptionHandlerRemoves = exceptionHandlerRemoves;
        }

        public override int TotalAdds => Adds?.Length ?? 0;
        public override int TotalRemoves => Removes?.Length ?? 0;

        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            if (Removes?.Length > 0)
            {
                builder.AppendLine("Removed:".Indent(baseIdent));
                foreach (var instruction in Removes)
                {
                    builder.AppendLine($"{instruction}".Indent(baseIdent + 2));
                }
            }

            if (Adds?.Length > 0)
            {
                builder.AppendLine("Added:".Indent(baseIdent));
                foreach (var add in Adds)
                {
                    builder.AppendLine($"{add}".Indent(baseIdent + 2));
                }
            }

            if (ExceptionHandlerRemoves?.Length > 0)
            {
                builder.AppendLine($"Exception Handler Removes:".Indent(baseIdent));
                foreach (var remove in ExceptionHandlerRemoves)
                {
                    builder.AppendLine($"{remove}".Indent(baseIdent + 2));
                }
            }
        }
    }
}
