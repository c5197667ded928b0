using System;
using System.Text;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    // For now, this is tracking not really removing anything from the body.
    // We need to only write out the vars in use on the method,
    // so we just hold on to things for now until we finish processing the method too see (annotations in other passes)
    internal class RemoveLocalAppliedAction : BaseAppliedAction
    {
        private readonly VariableDefinition _variable;
        private readonly int _originalIndex;

        public RemoveLocalAppliedAction(IModificationAction action, VariableDefinition variable)
            : base(action)
        {
            _variable = variable;
            _originalIndex = variable.Index;
        }

        public override int TotalAdds => 0;
        public override int TotalRemoves => 0;

        public override void AppendForLogging(StringBuilder builder, int baseIndent)
        {
            builder.AppendLine($"Removed Local [{_originalIndex}] of type {_variable.VariableType}".Indent(baseIndent));
        }
    }
}
