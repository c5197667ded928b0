using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Rooting
{
    // --include-unity-engine: roots the UnityEngine assembly as a whole, so its modules are loaded and kept with it.
    public class ResolveUnityEngine : BaseUnityStep
    {
        readonly AssemblyDefinition _coreModule;

        public ResolveUnityEngine(AssemblyDefinition coreModule)
        {
            _coreModule = coreModule;
        }

        protected override void Process()
        {
            Context.Pipeline.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(_coreModule));
        }
    }
}
