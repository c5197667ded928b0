using System;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
    public static class AssemblyUtils
    {
        public static bool IsCore(AssemblyDefinition assembly)
        {
            return IsCoreName(assembly.Name.Name);
        }

        public static bool IsCore(this AssemblyNameReference reference)
        {
            return IsCoreName(reference.Name);
        }

        // The class libraries: the same rule that gives an assembly the core action.
        static bool IsCoreName(string name)
        {
            return name == "mscorlib" || name == "netstandard" || name == "System"
                || name.StartsWith("System.", StringComparison.Ordinal)
                || name.StartsWith("Mono.", StringComparison.Ordinal)
                || name.StartsWith("Microsoft.", StringComparison.Ordinal);
        }

        public static bool IsUnityEngineModuleAttributeType(TypeReference type)
        {
            return type.Namespace == "UnityEngine" && (type.Name == "UnityEngineModuleAssembly" || type.Name == "UnityEngineModuleAssemblyAttribute");
        }

        public static bool IsUnityEngineModule(this AssemblyDefinition assembly)
        {
            return assembly.CustomAttributes.Any(ca => IsUnityEngineModuleAttributeType(ca.AttributeType));
        }

        public static bool AllowBodyModificationForAssemblyAction(UnityLinkContext context, AssemblyDefinition assembly)
        {
            return context.Annotations.GetAction(assembly) == AssemblyAction.Link;
        }
    }
}
