/*
 * Holds snapshots of an instruction-level edit: the removed and added instructions and any removed
 * exception handlers. These are counted for stats and printed as indented sections.
 */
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

        /// <summary>
        /// A null array counts as zero, so an action that only adds or only removes can leave the
        /// other side null.
        /// </summary>
        public override int TotalAdds => Adds?.Length ?? 0;
        public override int TotalRemoves => Removes?.Length ?? 0;

        /// <summary>
        /// Each section is written only when its array is non-null and non-empty. The heading goes
        /// at baseIndent and one entry per line sits two columns deeper, so with baseIndent 4 the
        /// entries sit at indent 6.
        /// </summary>
        public override void AppendForLogging(StringBuilder builder, int baseIndent)
        {
            if (Removes?.Length > 0)
            {
                builder.AppendLine("Removed:".Indent(baseIndent));
                foreach (var instruction in Removes)
                {
                    builder.AppendLine($"{instruction}".Indent(baseIndent + 2));
                }
            }

            if (Adds?.Length > 0)
            {
                builder.AppendLine("Added:".Indent(baseIndent));
                foreach (var add in Adds)
                {
                    builder.AppendLine($"{add}".Indent(baseIndent + 2));
                }
            }

            if (ExceptionHandlerRemoves?.Length > 0)
            {
                builder.AppendLine($"Exception Handler Removes:".Indent(baseIndent));
                foreach (var remove in ExceptionHandlerRemoves)
                {
                    builder.AppendLine($"{remove}".Indent(baseIndent + 2));
                }
            }
        }
    }
}
