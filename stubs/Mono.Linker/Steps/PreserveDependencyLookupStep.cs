// Stands in for Mono.Linker.Steps.PreserveDependencyLookupStep: keeps what [PreserveDependency] attributes name.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class PreserveDependencyLookupStep : BaseStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                var action = Annotations.GetAction(assembly);
                if (action == AssemblyAction.Skip || action == AssemblyAction.Delete)
                    continue;
                foreach (var type in assembly.MainModule.GetTypes())
                {
                    foreach (var member in type.Methods.Cast<IMemberDefinition>().Concat(type.Fields))
                    {
                        if (!member.HasCustomAttributes)
                            continue;
                        foreach (var attribute in member.CustomAttributes.Where(a => a.AttributeType.Name == "PreserveDependencyAttribute"))
                            Preserve(member, attribute.ConstructorArguments.Select(a => a.Value as string).ToArray());
                    }
                }
            }
        }

        // (memberSignature[, typeName[, assemblyName]]): the targets are rooted, whether the owner is kept or not.
        void Preserve(IMemberDefinition owner, string[] args)
        {
            var type = owner.DeclaringType;
            if (args.Length > 1 && args[1] != null)
            {
                type = Context.GetType(args[1] + ", " + (args.Length > 2 && args[2] != null ? args[2] : type.Module.Assembly.Name.Name));
                if (type == null)
                {
                    Context.LogMessage($"Could not find the target {args[1]} of a PreserveDependency on {owner.FullName}");
                    return;
                }
            }

            var signature = args[0];
            var paren = signature.IndexOf('(');
            var name = paren < 0 ? signature : signature.Substring(0, paren);
            var parameters = paren < 0 ? null : signature.Substring(paren + 1).TrimEnd(')').Replace(" ", "");
            foreach (var method in type.Methods.Where(m => (name == "*" || m.Name == name) && (parameters == null || string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName)) == parameters)))
                Roots.Method(Annotations, method);
            if (paren >= 0)
                return;
            foreach (var field in type.Fields.Where(f => name == "*" || f.Name == name))
            {
                Roots.Type(Annotations, type, TypePreserve.Nothing);
                Annotations.Mark(field);
            }
        }
    }
}
