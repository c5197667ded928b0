// Stands in for Mono.Linker.Steps.SweepStep: removes what the mark step did not keep, per the action of each assembly.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Collections.Generic;

namespace Mono.Linker.Steps
{
    public class SweepStep : BaseStep
    {
        readonly List<System.Action> _removals = new List<System.Action>();

        protected override void Process()
        {
            var assemblies = Context.GetAssemblies();
            foreach (var assembly in assemblies)
                DecideAssembly(assembly);
            foreach (var assembly in assemblies.Where(a => Annotations.GetAction(a) == AssemblyAction.Link))
                SweepAssembly(assembly);
            _removals.ForEach(r => r());
            _removals.Clear();
            foreach (var assembly in assemblies.Where(a => Annotations.GetAction(a) == AssemblyAction.Link || Annotations.GetAction(a) == AssemblyAction.Save))
            {
                RemoveResources(assembly);
                SweepReferences(assembly);
            }
        }

        void DecideAssembly(AssemblyDefinition assembly)
        {
            var action = Annotations.GetAction(assembly);
            if (action == AssemblyAction.Link && IsForwarderOnly(assembly) && Context.KeepTypeForwarderOnlyAssemblies)
                Context.SetAction(assembly, action = AssemblyAction.Copy);
            if ((action == AssemblyAction.Link || action == AssemblyAction.CopyUsed) && !IsUsed(assembly))
            {
                RemoveAssembly(assembly);
                return;
            }
            // A copied assembly is written as it came in, its embedded descriptors with it.
            if (action == AssemblyAction.CopyUsed)
                Context.SetAction(assembly, AssemblyAction.Copy);
        }

        protected virtual void RemoveAssembly(AssemblyDefinition assembly)
        {
            Context.SetAction(assembly, AssemblyAction.Delete);
        }

        bool IsUsed(AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(m => m.GetTypes()).Any(t => t.Name != "<Module>" && Annotations.IsMarked(t));
        }

        static bool IsForwarderOnly(AssemblyDefinition assembly)
        {
            return assembly.MainModule.HasExportedTypes && assembly.Modules.All(m => m.Types.All(t => t.Name == "<Module>"));
        }

        void SweepAssembly(AssemblyDefinition assembly)
        {
            SweepCustomAttributes(assembly);
            foreach (var module in assembly.Modules)
            {
                SweepCustomAttributes(module);
                SweepTypes(module.Types);
            }
        }

        void RemoveResources(AssemblyDefinition assembly)
        {
            var names = Annotations.GetResourcesToRemove(assembly);
            if (names != null)
            {
                foreach (var resource in assembly.MainModule.Resources.Where(r => names.Contains(r.Name)).ToList())
                    assembly.MainModule.Resources.Remove(resource);
            }
        }

        void SweepTypes(Collection<TypeDefinition> types)
        {
            foreach (var type in types)
            {
                if (type.Name == "<Module>" && type.DeclaringType == null)
                    continue;
                if (Annotations.IsMarked(type))
                    SweepType(type);
                else
                    Remove(types, type, type);
            }
        }

        void SweepType(TypeDefinition type)
        {
            SweepCustomAttributes(type);
            foreach (var iface in type.Interfaces.Where(i => ShouldRemoveInterface(type, i)))
            {
                InterfaceRemoved(type, iface);
                _removals.Add(() => type.Interfaces.Remove(iface));
            }
            SweepCustomAttributes(type.GenericParameters);
            SweepTypes(type.NestedTypes);
            SweepMembers(type.Fields);
            SweepMembers(type.Methods);
            foreach (var method in type.Methods)
            {
                SweepCustomAttributes(method.MethodReturnType);
                SweepCustomAttributes(method.Parameters);
                SweepCustomAttributes(method.GenericParameters);
            }
            // A property or event stays while one of its accessors does; the clean step drops the swept ones.
            SweepMembers(type.Properties, p => new[] { p.GetMethod, p.SetMethod });
            SweepMembers(type.Events, e => new[] { e.AddMethod, e.RemoveMethod, e.InvokeMethod });
        }

        protected virtual bool ShouldRemoveInterface(TypeDefinition type, InterfaceImplementation iface)
        {
            return !Annotations.IsMarked(iface);
        }

        void SweepMembers<T>(Collection<T> members, System.Func<T, MethodDefinition[]> accessors = null) where T : IMemberDefinition
        {
            foreach (var member in members)
            {
                if (Annotations.IsMarked(member) || accessors != null && accessors(member).Any(m => m != null && Annotations.IsMarked(m)))
                    SweepCustomAttributes(member);
                else
                    Remove(members, member, member);
            }
        }

        // Removals wait until everything is reported and decided, so that all still resolves meanwhile.
        void Remove<T>(Collection<T> collection, T item, IMetadataTokenProvider element)
        {
            ElementRemoved(element);
            _removals.Add(() => collection.Remove(item));
        }

        void SweepCustomAttributes<T>(IEnumerable<T> providers) where T : ICustomAttributeProvider
        {
            foreach (var provider in providers)
                SweepCustomAttributes(provider);
        }

        void SweepCustomAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            var attributes = provider.CustomAttributes;
            foreach (var attribute in attributes.Where(a => !Annotations.IsMarked(a)))
            {
                CustomAttributeUsageRemoved(provider, attribute);
                _removals.Add(() => attributes.Remove(attribute));
            }
        }

        // References to deleted assemblies go; types reached through them (facades) are pointed at their real assembly.
        // A type that Cecil projects for Windows metadata keeps its scope: Cecil writes its own one back.
        void SweepReferences(AssemblyDefinition assembly)
        {
            foreach (var module in assembly.Modules)
            {
                var deleted = new HashSet<AssemblyNameReference>(module.AssemblyReferences.Where(IsDeleted));
                if (deleted.Count == 0)
                    continue;
                foreach (var reference in module.GetTypeReferences().Where(t => t.Scope is AssemblyNameReference r && deleted.Contains(r) && !t.IsWindowsRuntimeProjection))
                {
                    var real = reference.TryResolve();
                    if (real == null || IsDeleted(real.Module.Assembly.Name))
                        continue;
                    var name = real.Module.Assembly.Name;
                    var scope = module.AssemblyReferences.FirstOrDefault(r => r.Name == name.Name);
                    if (scope == null)
                        module.AssemblyReferences.Add(scope = new AssemblyNameReference(name.Name, name.Version) { PublicKeyToken = name.PublicKeyToken, Culture = name.Culture });
                    reference.Scope = scope;
                }
                foreach (var exported in module.ExportedTypes.Where(t => t.Scope is AssemblyNameReference r && deleted.Contains(r)).ToList())
                    module.ExportedTypes.Remove(exported);
                foreach (var reference in deleted)
                {
                    ReferenceRemoved(assembly, reference);
                    module.AssemblyReferences.Remove(reference);
                }
            }
        }

        bool IsDeleted(AssemblyNameReference reference)
        {
            var assembly = Context.GetAssemblies().FirstOrDefault(a => a.Name.Name == reference.Name);
            return assembly != null && Annotations.GetAction(assembly) == AssemblyAction.Delete;
        }

        protected virtual void ElementRemoved(IMetadataTokenProvider element)
        {
        }

        protected virtual void InterfaceRemoved(TypeDefinition type, InterfaceImplementation iface)
        {
        }

        protected virtual void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
        {
        }

        protected virtual void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
        {
        }
    }
}
