using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;
using AlreTro.StrippingControls;

namespace AlreTro.Steps.Rooting
{
    // Roots what [Preserve] (or a subclass of it) and [RuntimeInitializeOnLoadMethod] name, in the assemblies being linked.
    // An assembly with [AlwaysLinkAssembly] is linked and kept even if nothing references it.
    public class ResolveFromPreserveAttribute : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                if (assembly.CustomAttributes.Any(ca => Utilities.IsAlwaysLinkAssemblyAttribute(ca.AttributeType)))
                {
                    Context.SetAction(assembly, AssemblyAction.Link);
                    RootMarking.MarkAssembly(Context, assembly);
                }

                if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                    continue;

                var preserveAll = IsPreserved(assembly);
                foreach (var type in assembly.AllDefinedTypes())
                    ProcessType(type, preserveAll);
            }
        }

        void ProcessType(TypeDefinition type, bool preserveAll)
        {
            if (preserveAll)
                RootMarking.MarkType(Context, type);
            if (IsPreserved(type))
                RootMarking.MarkTypeAndDefaultConstructor(Context, type);

            foreach (var method in type.Methods.Where(m => IsPreserved(m) || m.CustomAttributes.Any(ca => AttributeHelpers.IsRuntimeInitializeOnLoadMethodAttribute(ca.AttributeType))))
                RootMarking.MarkMember(Context, method);

            foreach (var field in type.Fields.Where(IsPreserved))
                RootMarking.MarkMember(Context, field);

            foreach (var property in type.Properties.Where(IsPreserved))
            {
                RootMarking.MarkMember(Context, property);
                RootMarking.MarkMember(Context, property.GetMethod);
                RootMarking.MarkMember(Context, property.SetMethod);
            }

            foreach (var @event in type.Events.Where(IsPreserved))
            {
                RootMarking.MarkMember(Context, @event);
                RootMarking.MarkMember(Context, @event.AddMethod);
                RootMarking.MarkMember(Context, @event.RemoveMethod);
            }
        }

        static bool IsPreserved(ICustomAttributeProvider provider)
        {
            return provider.HasCustomAttributes && provider.CustomAttributes.Any(ca => AttributeHelpers.IsPreserveAttribute(ca.AttributeType));
        }
    }
}
