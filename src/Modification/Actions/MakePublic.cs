using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal class MakePublic : IModificationAction
    {
        private readonly FieldDefinition _field;

        private MakePublic(FieldDefinition field)
        {
            _field = field;
        }

        public string Name => "Make Public";

        public BaseAppliedAction CaptureAction()
        {
            return new MakePublicAppliedAction(this, _field);
        }

        public void Apply(MethodDefinition method)
        {
            _field.IsPublic = true;
        }

        public static IModificationAction Create(FieldDefinition field)
        {
            return new MakePublic(field);
        }
    }
}
