using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverriddenInteropMethods(type);
        }

        void DoAdditionalTypeProcessingForOverriddenInteropMethods(TypeDefinition type)
        {
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                bool hasInteropInterface = false;
                foreach (var implInterface in type.Interfaces)
                {
                    var resolved = ResolveTypeDefinition(implInterface.InterfaceType);

                    if (resolved == null)
                        continue;

                    if (!resolved.IsImport && !resolved.IsWindowsRuntime)
                        continue;

                    hasInteropInterface = true;
                    MarkMethods(resolved);
                }

                if (hasInteropInterface)
                    MarkRequirementsForInstantiatedTypes(type);
            }
        }

    }
}
