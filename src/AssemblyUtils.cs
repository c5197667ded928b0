using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
    public static class AssemblyUtils
    {
        public static bool IsCore(AssemblyDefinition assembly)
        {
            return LinkContext.IsCoreAssembly(assembly.Name.Name);
        }

        public static bool IsCore(this AssemblyNameReference reference)
        {
            return LinkContext.IsCoreAssembly(reference.Name);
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
