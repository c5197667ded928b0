using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Marking
{
    public class MonoBehaviourMarking : BaseMarkStepExtension
    {
        readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;

            if (!MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
                return;

            _processed.Add(type);
            MarkNeededFields(type);
            MarkNeededMethods(type);
        }

        void MarkNeededFields(TypeDefinition type)
        {
            foreach (var field in FieldsToMarkFor(type))
                MarkField(field);
        }

        void MarkNeededMethods(TypeDefinition type)
        {
            foreach (var method in MethodsToMarkFor(type))
            {
                MarkMethod(method);
            }
        }

        IEnumerable<FieldDefinition> FieldsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededFields(type).Where(IsFieldNeeded);
        }

        IEnumerable<MethodDefinition> MethodsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededMethods(type).Where(IsMethodNeeded);
        }

        private bool IsFieldNeeded(FieldDefinition field)
        {
            // We always need to keep all fields of a MonoBehaviour for serialization
            return true;
        }

        private bool IsMethodNeeded(MethodDefinition method)
        {
            if (Context.UnityRootStrategy == UnityRootResolutionStrategy.UltraConservative)
                return true;

            if (method.NoOrEmptyBody())
                return false;

            return true;
        }

        IEnumerable<FieldDefinition> AllPossiblyNeededFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                yield return field;

                foreach (var nested in Utilities.AllFieldsOfPossibleNestedType(Context, field.FieldType, null))
                    yield return nested;
            }
        }

        IEnumerable<MethodDefinition> AllPossiblyNeededMethods(TypeDefinition type)
        {
            return type.Methods;
        }
    }
}
