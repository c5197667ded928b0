// Stands in for Unity.IL2CPP.ILPreProcessor's TypeResolver: generic parameters replaced by the arguments of a generic-instance type and method.
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.ILPreProcessor
{
    public class TypeResolver
    {
        readonly GenericInstanceType _type;
        readonly GenericInstanceMethod _method;

        TypeResolver(TypeReference type, MethodReference method)
        {
            _type = type as GenericInstanceType;
            _method = method as GenericInstanceMethod;
        }

        public static TypeResolver For(TypeReference type) => new TypeResolver(type, null);

        public static TypeResolver For(TypeReference type, MethodReference method) => new TypeResolver(type, method);

        public TypeReference Resolve(TypeReference type)
        {
            switch (type)
            {
                case GenericParameter p when p.Type == GenericParameterType.Type && _type != null && p.Position < _type.GenericArguments.Count:
                    return _type.GenericArguments[p.Position];
                case GenericParameter p when p.Type == GenericParameterType.Method && _method != null && p.Position < _method.GenericArguments.Count:
                    return _method.GenericArguments[p.Position];
                case GenericInstanceType g:
                    var instance = new GenericInstanceType(Resolve(g.ElementType));
                    foreach (var argument in g.GenericArguments.Select(Resolve))
                        instance.GenericArguments.Add(argument);
                    return instance;
                case ArrayType a:
                    return new ArrayType(Resolve(a.ElementType), a.Rank);
                case ByReferenceType r:
                    return new ByReferenceType(Resolve(r.ElementType));
                case PointerType p:
                    return new PointerType(Resolve(p.ElementType));
                case PinnedType p:
                    return new PinnedType(Resolve(p.ElementType));
                case SentinelType s:
                    return new SentinelType(Resolve(s.ElementType));
                case RequiredModifierType m:
                    return new RequiredModifierType(Resolve(m.ModifierType), Resolve(m.ElementType));
                case OptionalModifierType m:
                    return new OptionalModifierType(Resolve(m.ModifierType), Resolve(m.ElementType));
                default:
                    return type;
            }
        }
    }
}
