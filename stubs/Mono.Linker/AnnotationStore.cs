// Stands in for Mono.Linker's AnnotationStore: what the linker has marked, decided and learnt about each assembly and member.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    public class AnnotationStore
    {
        readonly LinkContext _context;
        readonly HashSet<IMetadataTokenProvider> _processed = new HashSet<IMetadataTokenProvider>();
        readonly HashSet<TypeDefinition> _instantiated = new HashSet<TypeDefinition>();
        readonly HashSet<CustomAttribute> _markedAttributes = new HashSet<CustomAttribute>();
        readonly Dictionary<MethodDefinition, List<MethodDefinition>> _baseMethods = new Dictionary<MethodDefinition, List<MethodDefinition>>();
        readonly Dictionary<AssemblyDefinition, List<string>> _resourcesToRemove = new Dictionary<AssemblyDefinition, List<string>>();

        protected readonly HashSet<IMetadataTokenProvider> marked = new HashSet<IMetadataTokenProvider>();
        protected readonly Dictionary<AssemblyDefinition, AssemblyAction> assembly_actions = new Dictionary<AssemblyDefinition, AssemblyAction>();
        protected readonly Dictionary<MethodDefinition, MethodAction> method_actions = new Dictionary<MethodDefinition, MethodAction>();
        protected readonly Dictionary<TypeDefinition, TypePreserve> preserved_types = new Dictionary<TypeDefinition, TypePreserve>();
        protected readonly Dictionary<MethodDefinition, List<OverrideInformation>> override_methods = new Dictionary<MethodDefinition, List<OverrideInformation>>();

        public AnnotationStore(LinkContext context)
        {
            _context = context;
        }

        public ICollection<AssemblyDefinition> GetAssemblies()
        {
            return assembly_actions.Keys;
        }

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            assembly_actions[assembly] = action;
        }

        public AssemblyAction GetAction(AssemblyDefinition assembly)
        {
            return assembly_actions[assembly];
        }

        public bool HasAction(AssemblyDefinition assembly)
        {
            return assembly_actions.ContainsKey(assembly);
        }

        public void SetAction(MethodDefinition method, MethodAction action)
        {
            method_actions[method] = action;
        }

        public MethodAction GetAction(MethodDefinition method)
        {
            return method_actions.TryGetValue(method, out var action) ? action : MethodAction.Nothing;
        }

        public void Mark(IMetadataTokenProvider provider)
        {
            marked.Add(provider);
            _context.Tracer?.AddDependency(provider);
        }

        public bool IsMarked(IMetadataTokenProvider provider)
        {
            return marked.Contains(provider);
        }

        // Each use of an attribute is kept on its own: the sweep removes the uses the mark step did not keep.
        public void Mark(CustomAttribute attribute)
        {
            _markedAttributes.Add(attribute);
        }

        public bool IsMarked(CustomAttribute attribute)
        {
            return _markedAttributes.Contains(attribute);
        }

        public void SetProcessed(IMetadataTokenProvider provider)
        {
            _processed.Add(provider);
        }

        public bool IsProcessed(IMetadataTokenProvider provider)
        {
            return _processed.Contains(provider);
        }

        public void MarkInstantiated(TypeDefinition type)
        {
            _instantiated.Add(type);
        }

        public bool IsInstantiated(TypeDefinition type)
        {
            return _instantiated.Contains(type);
        }

        public void SetPreserve(TypeDefinition type, TypePreserve preserve)
        {
            preserved_types[type] = preserve;
        }

        public bool IsPreserved(TypeDefinition type)
        {
            return preserved_types.ContainsKey(type);
        }

        public TypePreserve GetPreserve(TypeDefinition type)
        {
            return preserved_types.TryGetValue(type, out var preserve) ? preserve : TypePreserve.Nothing;
        }

        public void AddOverride(MethodDefinition @base, MethodDefinition @override)
        {
            if (!override_methods.TryGetValue(@base, out var overrides))
                override_methods[@base] = overrides = new List<OverrideInformation>();
            overrides.Add(new OverrideInformation(@override));
        }

        public IEnumerable<OverrideInformation> GetOverrides(MethodDefinition method)
        {
            return override_methods.TryGetValue(method, out var overrides) ? overrides : null;
        }

        public void AddBaseMethod(MethodDefinition method, MethodDefinition @base)
        {
            if (!_baseMethods.TryGetValue(method, out var bases))
                _baseMethods[method] = bases = new List<MethodDefinition>();
            if (!bases.Contains(@base))
                bases.Add(@base);
        }

        public List<MethodDefinition> GetBaseMethods(MethodDefinition method)
        {
            return _baseMethods.TryGetValue(method, out var bases) ? bases : null;
        }

        public void AddResourceToRemove(AssemblyDefinition assembly, string name)
        {
            if (!_resourcesToRemove.TryGetValue(assembly, out var names))
                _resourcesToRemove[assembly] = names = new List<string>();
            if (!names.Contains(name))
                names.Add(name);
        }

        public IEnumerable<string> GetResourcesToRemove(AssemblyDefinition assembly)
        {
            return _resourcesToRemove.TryGetValue(assembly, out var names) ? names : null;
        }
    }
}
