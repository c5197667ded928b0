/*
 * Builds the set of engine modules and resolves them by managed assembly name or by native name.
 * Initialize first gathers candidate assemblies from the UnityEngine facade's references, the
 * modules listed in the modules asset file, and the engine-module assemblies already in the link
 * context. For each candidate it merges the non-core assembly references, the dependencies listed
 * in the asset, and fixed analytics dependencies into one reference set. It then registers an
 * EngineModule keyed by assembly name. Resolve, ResolveByNativeName and GetModules only read that
 * registry, so they find nothing before Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.EngineStripping
{
    public class EngineModuleResolver
    {
        /// <summary>
        /// Keyed by the assembly's simple name, e.g. "UnityEngine.AudioModule".
        /// </summary>
        private readonly Dictionary<string, EngineModule> _registeredModules = new Dictionary<string, EngineModule>();

        public EngineModule Resolve(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

            EngineModule module;
            if (_registeredModules.TryGetValue(name, out module))
                return module;
            // An unregistered name returns null rather than throwing; only a null or empty name
            // throws.
            return null;
        }

        public EngineModule ResolveByNativeName(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

            // Linear scan; if two modules share a native name, the one the dictionary enumerates
            // first wins.
            return GetModules().FirstOrDefault(m => m.NativeName == name);
        }

        public IEnumerable<EngineModule> GetModules()
        {
            return _registeredModules.Values;
        }

        public void Initialize(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            var moduleAssemblies = BuildModuleAssemblyTable(context, unityEngineFacade, modulesAssetFile);

            foreach (var moduleAssembly in moduleAssemblies.Values)
            {
                // Keyed by simple name, so each dependency is added once across the three merged
                // sources. Assembly references go in first with a plain Add, so a duplicate among
                // them throws.
                var references = new Dictionary<string, AssemblyNameReference>();
                foreach (var reference in moduleAssembly.MainModule.AssemblyReferences)
                {
                    // Core library references are skipped, so they never become module
                    // dependencies.
                    if (reference.IsCore())
                        continue;
                    references.Add(reference.Name, reference);
                }

                var metadata = FindModuleAssetForManagedAssembly(modulesAssetFile, moduleAssembly.Name);
                if (metadata != null)
                {
                    foreach (var dependencyModuleName in metadata.Dependencies)
                    {
                        // The asset lists native module names, which are mapped to managed names,
                        // e.g. "Audio" becomes "UnityEngine.AudioModule".
                        var dependencyName = ResolveManagedNameFor(dependencyModuleName);
                        if (!references.ContainsKey(dependencyName.Name))
                            references.Add(dependencyName.Name, dependencyName);
                    }
                }

                foreach (var additionalDependency in CustomHardcodedDependenciesFor(moduleAssembly, moduleAssemblies))
                {
                    if (!references.ContainsKey(additionalDependency.Name))
                        references.Add(additionalDependency.Name, additionalDependency);
                }

                // A module without asset metadata counts as strippable. Its native name comes from
                // the asset when present, otherwise it is derived from the assembly name.
                var engineModule = new EngineModule(moduleAssembly, references.Values, metadata == null || metadata.Strippable, GetModuleNativeName(metadata, moduleAssembly));
                // Registering the same assembly name twice makes Dictionary.Add throw.
                _registeredModules.Add(engineModule.Assembly.Name.Name, engineModule);
            }
        }

        private string GetModuleNativeName(ModuleAsset moduleInfo, AssemblyDefinition assembly)
        {
            if (moduleInfo != null)
                return moduleInfo.Name;

            // Without metadata the name is trimmed at both ends, e.g. "UnityEngine.AudioModule"
            // gives "Audio". A name with neither affix stays as it is.
            var name = assembly.Name.Name;
            if (name.StartsWith("UnityEngine."))
                name = name.Substring("UnityEngine.".Length);
            if (name.EndsWith("Module"))
                name = name.Substring(0, name.Length - "Module".Length);
            return name;
        }

        private static Dictionary<string, AssemblyDefinition> BuildModuleAssemblyTable(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
        {
            var modules = new Dictionary<string, AssemblyDefinition>();

            if (unityEngineFacade != null)
            {
                // Each non-core facade reference must resolve, or ResolveModuleAssembly throws; a
                // repeated reference name makes Add throw.
                foreach (var reference in unityEngineFacade.MainModule.AssemblyReferences)
                {
                    if (reference.IsCore())
                        continue;
                    modules.Add(reference.Name, ResolveModuleAssembly(context, reference));
                }
            }

            if (modulesAssetFile != null)
            {
                foreach (var moduleInfo in modulesAssetFile.Modules)
                {
                    var moduleAssemblyName = ResolveManagedNameFor(moduleInfo.Name);
                    // Modules already found through the facade are not resolved a second time.
                    if (!modules.ContainsKey(moduleAssemblyName.Name))
                        modules.Add(moduleAssemblyName.Name, ResolveModuleAssembly(context, moduleAssemblyName));
                }
            }

            // Engine-module assemblies already loaded in the context fill any remaining gaps. They
            // are already definitions, so no resolution step is needed.
            foreach (var engineModule in context.GetAssemblies().Where(asm => asm.IsUnityEngineModule()))
            {
                if (!modules.ContainsKey(engineModule.Name.Name))
                    modules.Add(engineModule.Name.Name, engineModule);
            }

            return modules;
        }

        /// <summary>
        /// The analytics module pulls in performance reporting only when one of the two engine
        /// stripping flags is set and that module is known. The UnityConnect module always pulls in
        /// analytics when analytics is known. Any other module yields nothing.
        /// </summary>
        private static IEnumerable<AssemblyNameReference> CustomHardcodedDependenciesFor(AssemblyDefinition module, Dictionary<string, AssemblyDefinition> allKnownModules)
        {
            // Hard code dependencies for Analytics modules
            switch (module.Name.Name)
            {
                case SpecialModules.AnalyticsAssemblyName:
                    AssemblyDefinition perfReporting;
                    // existing projects using the old (reflection) analytics api will be forced to also link Performance Reporting
                    if (LinkerOptions.EngineStrippingFlag != null &&
                        (LinkerOptions.EngineStrippingFlag.Contains(EngineStrippingFlags.EnableAnalytics) ||
                         LinkerOptions.EngineStrippingFlag.Contains(EngineStrippingFlags.EnablePerformanceReporting)) &&
                        allKnownModules.TryGetValue(SpecialModules.PerformanceReportingAssemblyName, out perfReporting))
                    {
                        yield return perfReporting.Name;
                    }
                    break;
                case SpecialModules.UnityConnectAssemblyName:
                    AssemblyDefinition analytics;
                    if (allKnownModules.TryGetValue(SpecialModules.AnalyticsAssemblyName, out analytics))
                        yield return analytics.Name;
                    break;
            }
        }

        /// <summary>
        /// Tries three matches in order: the asset name equal to the assembly name, the asset name
        /// plus "Module", and the full managed form. For example, asset "Audio" matches assembly
        /// "UnityEngine.AudioModule" only at the third step. Returns null when there is no asset
        /// file or nothing matches.
        /// </summary>
        public static ModuleAsset FindModuleAssetForManagedAssembly(ModulesAssetFile modulesAssetFile, AssemblyNameReference name)
        {
            if (modulesAssetFile == null)
                return null;

            var modules = modulesAssetFile.Modules;
            var moduleInfo = modules.FirstOrDefault(m => m.Name == name.Name);

            if (moduleInfo != null)
                return moduleInfo;

            moduleInfo = modules.FirstOrDefault(m => m.Name + "Module" == name.Name); // special case for Physics2D/Physics
            if (moduleInfo != null)
                return moduleInfo;

            return modules.FirstOrDefault(m => ManagedAssemblyNameFor(m.Name) == name.Name);
        }

        private static AssemblyDefinition ResolveModuleAssembly(UnityLinkContext context, AssemblyNameReference name)
        {
            // A name the context cannot resolve throws instead of returning null, so Initialize
            // stops on the first missing module.
            var module = context.Resolve(name);
            if (module == null)
                throw new AssemblyResolutionException(name);

            return module;
        }

        private static AssemblyNameReference ResolveManagedNameFor(string moduleName)
        {
            // Built with a null version, so only the name identifies the reference.
            return new AssemblyNameReference(ManagedAssemblyNameFor(moduleName), null);
        }

        private static string ManagedAssemblyNameFor(string moduleName)
        {
            return "UnityEngine." + moduleName + "Module";
        }
    }

    public class EngineModuleStrippingException : Exception
    {
        public EngineModuleStrippingException(string message) : base(message)
        { }

        public EngineModuleStrippingException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
