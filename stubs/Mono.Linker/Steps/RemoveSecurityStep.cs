// Stands in for Mono.Linker.Steps.RemoveSecurityStep: strips declarative security and the security attributes.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class RemoveSecurityStep : BaseStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                var action = Annotations.GetAction(assembly);
                if (action != AssemblyAction.Link && action != AssemblyAction.Save)
                    continue;
                Strip(assembly);
                foreach (var module in assembly.Modules)
                {
                    Strip(module);
                    foreach (var type in module.GetTypes())
                    {
                        Strip(type);
                        type.HasSecurity = false;
                        foreach (var method in type.Methods)
                        {
                            Strip(method);
                            method.HasSecurity = false;
                        }
                    }
                }
            }
        }

        static void Strip(ICustomAttributeProvider provider)
        {
            if (provider is ISecurityDeclarationProvider secured && secured.HasSecurityDeclarations)
                secured.SecurityDeclarations.Clear();
            if (!provider.HasCustomAttributes)
                return;
            foreach (var attribute in provider.CustomAttributes.Where(a => IsSecurity(a.AttributeType)).ToList())
                provider.CustomAttributes.Remove(attribute);
        }

        // SecurityCritical, SecuritySafeCritical, SecurityTransparent, SecurityRules, SuppressUnmanagedCodeSecurity, AllowPartiallyTrustedCallers...
        static bool IsSecurity(TypeReference type)
        {
            var name = type.Name;
            return type.Namespace == "System.Security" && (name.StartsWith("Security") || name == "SuppressUnmanagedCodeSecurityAttribute"
                || name == "AllowPartiallyTrustedCallersAttribute" || name == "UnverifiableCodeAttribute");
        }
    }
}
