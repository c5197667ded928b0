/*
 * Records an action logged as making a field public. It neither adds nor removes instructions, so
 * both counts are zero, and its log line names only the field.
 */
using System.Text;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal class MakePublicAppliedAction : BaseAppliedAction
    {
        private readonly FieldDefinition _field;

        public MakePublicAppliedAction(IModificationAction action, FieldDefinition field)
            : base(action)
        {
            _field = field;
        }

        public override int TotalAdds => 0;
        public override int TotalRemoves => 0;

        public override void AppendForLogging(StringBuilder builder, int baseIndent)
        {
            builder.AppendLine($"Field Made Public {_field}".Indent(baseIndent));
        }
    }
}
