using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
    // The engine modules of this run, keyed by assembly name.
    public class EngineStrippingContext
    {
        readonly UnityLinkContext _context;
        readonly EngineModuleResolver _resolver = new EngineModuleResolver();

        public EngineStrippingContext(UnityLinkContext context)
        {
            _context = context;
        }

        public void Initialize(AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            _resolver.Initialize(_context, unityEngineFacade, modulesAssetFile);
        }

        public EngineModule Resolve(AssemblyDefinition assembly) => _resolver.Resolve(assembly.Name.Name);

        public EngineModule Resolve(AssemblyNameReference name) => _resolver.Resolve(name.Name);

        public EngineModule ResolveByNativeName(string name) => _resolver.ResolveByNativeName(name);

        public IEnumerable<EngineModule> GetModules() => _resolver.GetModules();

        public bool IsUnityObjectInEngineModule(TypeDefinition type)
        {
            return Resolve(type.Module.Assembly) != null && MonoBehaviorUtilities.IsUnityObject(_context, type);
        }

        public bool DerivesFromUnityObjectInEngineModule(TypeDefinition type, out TypeDefinition baseInModule)
        {
            for (var baseType = type.BaseType?.Resolve(); baseType != null; baseType = baseType.BaseType?.Resolve())
            {
                if (IsUnityObjectInEngineModule(baseType))
                {
                    baseInModule = baseType;
                    return true;
                }
            }

            baseInModule = null;
            return false;
        }
    }
}
