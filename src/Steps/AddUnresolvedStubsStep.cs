using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    // With --skip-unresolved: gives the methods that the kept code calls but that could not be found a throwing stub in their
    // declaring type (an interface gets an abstract one, and its implementers without it a throwing implementation), so the
    // output loads and fails only where a missing method is called. What cannot be stubbed is reported.
    public class AddUnresolvedStubsStep : BaseUnityStep
    {
        // Keeps the assembly of an unresolved type, so the runtime reports the missing type rather than a missing assembly.
        public static void MarkAssemblyOfType(UnityLinkContext context, TypeReference type)
        {
            var assembly = context.Resolve(type.Scope);
            if (assembly != null)
                RootMarking.MarkAssembly(context, assembly);
        }

        protected override void Process()
        {
            foreach (var type in Context.UnresolvedTypes)
                Report($"Unresolved type {type.FullName} in {type.Scope.Name}");

            // One stub a missing method, however many instantiations of its generic type call it.
            foreach (var method in Context.UnresolvedMethods.Select(m => AsDeclared(m.GetElementMethod())).GroupBy(m => m.FullName).Select(g => g.First()))
            {
                var type = method.DeclaringType.Resolve();
                if (type == null)
                    continue;
                if (!CanStub(type))
                {
                    Report($"Unresolved method {method.FullName}: its assembly is not linked, so it cannot be stubbed");
                    continue;
                }

                var message = $"Error: called method that could not be resolved at link time: {method.FullName}";
                if (!type.IsInterface || !method.HasThis)
                {
                    Annotations.Mark(MissingMethodStubber.AddStub(type, method, message));
                    continue;
                }

                var implementations = Context.GetAssemblies().Where(a => Annotations.GetAction(a) != AssemblyAction.Delete).SelectMany(a => a.AllDefinedTypes())
                    .SelectMany(t => t.Interfaces.Where(i => i.InterfaceType.Resolve() == type).Select(i => new { Type = t, Interface = i.InterfaceType }))
                    .Where(i => !HasImplementation(i.Type, i.Interface, method)).ToList();
                if (implementations.Any(i => !CanStub(i.Type)))
                {
                    Report($"Unresolved method {method.FullName}: a type that implements its interface cannot be stubbed");
                    continue;
                }

                var stub = MissingMethodStubber.AddStub(type, method, message);
                Annotations.Mark(stub);
                foreach (var i in implementations)
                    Annotations.Mark(MissingMethodStubber.AddExplicitImplementationStub(i.Type, i.Interface, stub, message));
            }
        }

        // `method` as its generic type declares it: its signature (which names the type's parameters as !0, !1, ...) on the type itself.
        static MethodReference AsDeclared(MethodReference method)
        {
            if (!method.DeclaringType.IsGenericInstance)
                return method;
            var declared = new MethodReference(method.Name, method.ReturnType, method.DeclaringType.GetElementType()) { HasThis = method.HasThis };
            foreach (var parameter in method.Parameters)
                declared.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
            foreach (var _ in method.GenericParameters)
                declared.GenericParameters.Add(new GenericParameter(declared));
            return declared;
        }

        bool CanStub(TypeDefinition type)
        {
            return AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, type.Module.Assembly);
        }

        static bool HasImplementation(TypeDefinition type, TypeReference implemented, MethodReference interfaceMethod)
        {
            for (var t = type; t != null; t = t.BaseType?.Resolve())
            {
                if (t.Methods.Any(m => MissingMethodStubber.IsInterfaceImplementation(interfaceMethod, m, implemented)))
                    return true;
            }
            return false;
        }

        void Report(string message)
        {
            Context.LogMessage(MessageImportance.High, message);
        }
    }
}
