// Stands in for Mono.Linker.Steps.RemoveSecurityStep: strips declarative security and the security attributes.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class RemoveSecurityStep : BaseStep
    {
        static readonly HashSet<string> Attributes = new HashSet<string>
        {
            "SecurityCriticalAttribute", "SecuritySafeCriticalAttribute", "SecurityTransparentAttribute", "SecurityTreatAsSafeAttribute",
            "SuppressUnmanagedCodeSecurityAttribute", "AllowPartiallyTrustedCallersAttribute", "SecurityRulesAttribute", "UnverifiableCodeAttribute"
        };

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
            foreach (var attribute in provider.CustomAttributes.Where(a => a.AttributeType.Namespace == "System.Security" && Attributes.Contains(a.AttributeType.Name)).ToList())
                provider.CustomAttributes.Remove(attribute);
        }
    }
}
