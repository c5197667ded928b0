/*
 * Common base for tracked edits. Each keeps the action that produced it and reports its own
 * instruction add and remove counts and log text.
 */
using System.Text;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal abstract class BaseAppliedAction
    {
        public readonly IModificationAction Action;

        public abstract int TotalAdds { get; }
        public abstract int TotalRemoves { get; }
        public abstract void AppendForLogging(StringBuilder builder, int baseIndent);

        protected BaseAppliedAction(IModificationAction action)
        {
            Action = action;
        }
    }
}
