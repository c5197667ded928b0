using System.Linq;
using Mono.Cecil;

namespace AlreTro.Steps
{
    // Roots set before the mark step: a member is marked with every type that encloses it, so the mark step reaches it.
    internal static class RootMarking
    {
        public static void MarkType(UnityLinkContext context, TypeDefinition type)
        {
            for (var t = type; t != null; t = t.DeclaringType)
                context.Annotations.Mark(t);
        }

        public static void MarkTypeAndDefaultConstructor(UnityLinkContext context, TypeDefinition type)
        {
            MarkType(context, type);
            foreach (var ctor in type.Methods.Where(m => m.IsConstructor && !m.IsStatic && !m.HasParameters))
                context.Annotations.Mark(ctor);
        }

        public static void MarkMember(UnityLinkContext context, IMemberDefinition member)
        {
            if (member == null)
                return;
            MarkType(context, member.DeclaringType);
            context.Annotations.Mark(member);
        }

        // Keeps an assembly in the output even when nothing in it is used.
        public static void MarkAssembly(UnityLinkContext context, AssemblyDefinition assembly)
        {
            context.Annotations.Mark(assembly);
            context.Annotations.Mark(assembly.MainModule);
        }
    }
}
