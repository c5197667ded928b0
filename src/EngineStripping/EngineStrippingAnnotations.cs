using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using AlreTro.EngineStripping.Reporting;
using UnityEditorInternal;

namespace AlreTro.EngineStripping
{
    // The engine module state of one run: marked modules and why, types in scenes, native types for the editor.
    public class EngineStrippingAnnotations
    {
        // Created inside LinkContext's base ctor: the context's own properties are still null then.
        readonly UnityLinkContext _context;
        readonly HashSet<EngineModule> _marked = new HashSet<EngineModule>();
        readonly Dictionary<EngineModule, List<(DependencyReason Reason, string Source)>> _reasons = new Dictionary<EngineModule, List<(DependencyReason, string)>>();
        readonly Dictionary<string, List<EngineModule>> _typesInScenes = new Dictionary<string, List<EngineModule>>();
        readonly HashSet<TypeDefinition> _dependencies = new HashSet<TypeDefinition>();
        readonly HashSet<TypeDefinition> _nativeTypes = new HashSet<TypeDefinition>();
        readonly Dictionary<EngineModule, ICustomAttributeProvider[]> _requiredByNative = new Dictionary<EngineModule, ICustomAttributeProvider[]>();

        public EngineStrippingAnnotations(UnityLinkContext context)
        {
            _context = context;
        }

        public EditorToLinkerData EditorData { get; set; }

        public IEnumerable<EngineModule> MarkedModules() => _marked;

        public IEnumerable<TypeDefinition> NativeTypes() => _nativeTypes;

        public bool IsModuleMarked(EngineModule module) => _marked.Contains(module);

        // A module is kept with its assembly: marking the assembly keeps the sweep from deleting it.
        public void Mark(EngineModule module)
        {
            if (!_marked.Add(module))
                return;
            _context.Annotations.Mark(module.Assembly);
            _context.Annotations.Mark(module.Assembly.MainModule);
        }

        public void Mark(EngineModule module, DependencyReason reason, string source)
        {
            AddReason(module, reason, source);
            Mark(module);
        }

        // Records what made marked code need a module that is not kept yet.
        internal void NoteCause(EngineModule module, DependencyReason reason, string source)
        {
            if (!IsModuleMarked(module) && !IsForceExcludedModule(module))
                AddReason(module, reason, source);
        }

        void AddReason(EngineModule module, DependencyReason reason, string source)
        {
            if (!_reasons.TryGetValue(module, out var reasons))
                _reasons.Add(module, reasons = new List<(DependencyReason, string)>());
            if (!reasons.Contains((reason, source)))
                reasons.Add((reason, source));
        }

        // A module marked only through a type usage (ldtoken, generic argument) has no recorded reason.
        public IEnumerable<(DependencyReason Reason, string Source)> ReasonsFor(EngineModule module)
        {
            if (_reasons.TryGetValue(module, out var reasons))
                return reasons;
            return new[] { (DependencyReason.IsUnityObjectAndTypeMarkedInRequiredManner, (string)null) };
        }

        public void RegisterDependency(EngineModule dependency, EngineModule dependent)
        {
            AddReason(dependency, DependencyReason.ModuleReference, dependent.NativeName);
        }

        // Special modules are left out while their flag is off, and only when stripping.
        public bool IsForceExcludedModule(EngineModule module)
        {
            if (module == null)
                return true;
            if (!_context.EnableEngineModuleStripping)
                return false;
            var flag = FlagFor(module);
            return flag != null && !_context.EngineStrippingFlags.Contains(flag.Value);
        }

        public static EngineStrippingFlags? FlagFor(EngineModule module)
        {
            switch (module.Assembly.Name.Name)
            {
                case SpecialModules.AnalyticsAssemblyName: return EngineStrippingFlags.EnableAnalytics;
                case SpecialModules.PerformanceReportingAssemblyName: return EngineStrippingFlags.EnablePerformanceReporting;
                case SpecialModules.UnityConnectAssemblyName: return EngineStrippingFlags.EnableUnityConnect;
                case SpecialModules.CrashReportingAssemblyName: return EngineStrippingFlags.EnableCrashReporting;
                case SpecialModules.VRAssemblyName: return EngineStrippingFlags.EnableVR;
            }
            return null;
        }

        public void AddTypeInScene(string assemblyName, string fullTypeName, EngineModule module)
        {
            var key = assemblyName + ":" + fullTypeName;
            if (!_typesInScenes.TryGetValue(key, out var modules))
                _typesInScenes.Add(key, modules = new List<EngineModule>());
            if (!modules.Contains(module))
                modules.Add(module);
        }

        public bool IsTypeInScene(TypeDefinition type, out EngineModule[] modules)
        {
            modules = null;
            if (!_typesInScenes.TryGetValue(type.Module.Assembly.Name.Name + ":" + type.FullName, out var found))
                return false;
            modules = found.ToArray();
            return true;
        }

        public bool TryRegisterDependency(TypeDefinition type) => _dependencies.Add(type);

        // The type and its UnityEngine.Object bases: the native classes the editor must keep.
        public void RegisterNativeBaseHierarchyFor(TypeDefinition type)
        {
            _nativeTypes.Add(type);
            for (var baseType = type.BaseType?.Resolve(); baseType != null && MonoBehaviorUtilities.IsUnityObject(_context, baseType); baseType = baseType.BaseType?.Resolve())
                _nativeTypes.Add(baseType);
        }

        // The non-optional [RequiredByNativeCode] types and members of a module.
        public IEnumerable<ICustomAttributeProvider> RequiredByNativeMembersFor(EngineModule module)
        {
            if (!_requiredByNative.TryGetValue(module, out var members))
            {
                members = module.Assembly.MainModule.GetTypes()
                    .SelectMany(t => new ICustomAttributeProvider[] { t }.WithRequiredByNative()
                        .Concat(t.Fields.WithRequiredByNative())
                        .Concat(t.Properties.WithRequiredByNative())
                        .Concat(t.Events.WithRequiredByNative())
                        .Concat(t.Methods.WithRequiredByNative()))
                    .ToArray();
                _requiredByNative.Add(module, members);
            }
            return members;
        }
    }
}
