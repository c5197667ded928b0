/*
 * Groups the actions applied to one method body for one feature, sums their instruction counts and
 * formats them as one log block.
 */
using System.Linq;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification.Stats
{
    /// <summary>
    /// This includes the features that did the work, which actions where done, and the edit actually generated.
    /// </summary>
    internal class AppliedBodyEdit
    {
        public readonly MethodBody Body;
        public readonly string AssociatedFeature;
        public readonly BaseAppliedAction[] AppliedActions;

        public AppliedBodyEdit(MethodBody body, string feature, BaseAppliedAction[] appliedActions)
        {
            Body = body;
            AssociatedFeature = feature;
            AppliedActions = appliedActions;
        }

        public MethodDefinition Method => Body.Method;
        /// <summary>
        /// AppliedActions must be non-null; an empty array sums to 0.
        /// </summary>
        public int TotalAdds => AppliedActions.Sum(a => a.TotalAdds);
        public int TotalRemoves => AppliedActions.Sum(a => a.TotalRemoves);
        /// <summary>
        /// Positive when the body grew; for example, 3 adds and 5 removes give -2.
        /// </summary>
        public int Net => TotalAdds - TotalRemoves;

        /// <summary>
        /// Each action name goes at indent 2 and its details at indent 4, one step below the name
        /// line.
        /// </summary>
        public string FormatForLogging(bool includeMethodName = true)
        {
            var builder = new StringBuilder();
            if (includeMethodName)
            {
                builder.AppendLine($"Modified : {Method.FullName}");
            }
            builder.AppendLine($"Feature : {AssociatedFeature}".Indent(2));
            builder.AppendLine($"Net Change in # of Instruction  : {Net}".Indent(2));

            foreach (var edit in AppliedActions)
            {
                builder.AppendLine($"Action: {edit.Action.Name}".Indent(2));
                edit.AppendForLogging(builder, 4);
            }

            return builder.ToString();
        }
    }
}
