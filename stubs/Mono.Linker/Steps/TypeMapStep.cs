// Stands in for Mono.Linker.Steps.TypeMapStep: records which methods override or implement which (AddOverride/AddBaseMethod).
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.ILPreProcessor;

namespace Mono.Linker.Steps
{
    public class TypeMapStep : BaseStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                foreach (var type in assembly.Modules.SelectMany(m => m.Types))
                    MapType(type);
            }
        }

        void MapType(TypeDefinition type)
        {
            var explicitTargets = new HashSet<MethodDefinition>();
            foreach (var method in type.Methods)
            {
                foreach (var overridden in method.Overrides)
                {
                    var target = overridden.TryResolve();
                    if (target == null)
                        continue;
                    explicitTargets.Add(target);
                    Add(target, method);
                }
                if (method.IsVirtual && !method.IsNewSlot)
                    MapBaseClassMethod(type, method);
            }

            foreach (var implementation in type.Interfaces)
            {
                var context = implementation.InterfaceType as GenericInstanceType;
                var @interface = implementation.InterfaceType.TryResolve();
                if (@interface == null)
                    continue;
                foreach (var interfaceMethod in @interface.Methods.Where(m => m.IsVirtual && !m.IsStatic && !explicitTargets.Contains(m)))
                {
                    var signature = Signature(interfaceMethod, context);
                    var implementer = FindInHierarchy(type, interfaceMethod.Name, signature, m => m.IsPublic);
                    if (implementer != null)
                        Add(interfaceMethod, implementer);
                }
            }

            foreach (var nested in type.NestedTypes)
                MapType(nested);
        }

        void MapBaseClassMethod(TypeDefinition type, MethodDefinition method)
        {
            var @base = FindInHierarchy(type.BaseType.TryResolve(), method.Name, Signature(method, null), m => true, type.BaseType as GenericInstanceType);
            if (@base != null)
                Add(@base, method);
        }

        // The first virtual method in type or its bases with this name and signature (given in the frame of the starting type).
        MethodDefinition FindInHierarchy(TypeDefinition type, string name, string signature, System.Func<MethodDefinition, bool> accept, GenericInstanceType context = null)
        {
            while (type != null)
            {
                foreach (var method in type.Methods)
                {
                    if (method.Name == name && method.IsVirtual && accept(method) && Signature(method, context) == signature)
                        return method;
                }
                var baseType = type.BaseType;
                if (baseType == null)
                    return null;
                context = TypeResolver.For(context).Resolve(baseType) as GenericInstanceType;
                type = baseType.TryResolve();
            }
            return null;
        }

        void Add(MethodDefinition @base, MethodDefinition @override)
        {
            if (Annotations.GetOverrides(@base)?.Any(o => o.Override == @override) == true)
                return;
            Annotations.AddOverride(@base, @override);
            Annotations.AddBaseMethod(@override, @base);
        }

        static string Signature(MethodReference method, GenericInstanceType context)
        {
            return Name(method.ReturnType, context) + "(" + string.Join(",", method.Parameters.Select(p => Name(p.ParameterType, context))) + ")`" + method.GenericParameters.Count;
        }

        // Type parameters are named by position so that signatures from different generic frames compare.
        static string Name(TypeReference type, GenericInstanceType context)
        {
            switch (type)
            {
                case GenericParameter parameter when parameter.Type == GenericParameterType.Type && context != null && parameter.Position < context.GenericArguments.Count:
                    return Name(context.GenericArguments[parameter.Position], null);
                case GenericParameter parameter:
                    return (parameter.Type == GenericParameterType.Method ? "!!" : "!") + parameter.Position;
                case GenericInstanceType instance:
                    return Name(instance.ElementType, null) + "<" + string.Join(",", instance.GenericArguments.Select(a => Name(a, context))) + ">";
                case ArrayType array:
                    return Name(array.ElementType, context) + "[" + new string(',', array.Rank - 1) + "]";
                case ByReferenceType byReference:
                    return Name(byReference.ElementType, context) + "&";
                case PointerType pointer:
                    return Name(pointer.ElementType, context) + "*";
                case TypeSpecification specification:
                    return Name(specification.ElementType, context);
                default:
                    return type.FullName;
            }
        }

    }
}
