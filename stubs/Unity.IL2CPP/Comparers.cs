// Stands in for Unity.IL2CPP.Common's Cecil comparers and VirtualMethodResolution: structural equality of types and signatures.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    public enum TypeComparisonMode
    {
        Exact
    }

    // Types are equal when their shape, names and generic arguments are; the defining assembly is not compared,
    // so a reference and the definition it resolves to (even through a forwarder) are equal
    public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
    {
        public bool Equals(TypeReference x, TypeReference y) => AreEqual(x, y);

        public int GetHashCode(TypeReference type)
        {
            switch (type)
            {
                case null:
                    return 0;
                case GenericParameter p:
                    return p.Position * 2 + (int)p.Type;
                case GenericInstanceType g:
                    return g.GenericArguments.Aggregate(GetHashCode(g.ElementType), (h, a) => h * 31 + GetHashCode(a));
                case TypeSpecification s:
                    return GetHashCode(s.ElementType) * 31 + (int)s.MetadataType;
                default:
                    return (type.Namespace + "." + type.Name).GetHashCode();
            }
        }

        public static bool AreEqual(TypeReference a, TypeReference b, TypeComparisonMode mode = TypeComparisonMode.Exact)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null)
                return false;
            if (a is GenericParameter pa)
                return b is GenericParameter pb && pa.Position == pb.Position && pa.Type == pb.Type;
            if (a is TypeSpecification sa)
            {
                if (a.GetType() != b.GetType() || !AreEqual(sa.ElementType, ((TypeSpecification)b).ElementType, mode))
                    return false;
                switch (a)
                {
                    case ArrayType array:
                        return array.Rank == ((ArrayType)b).Rank;
                    case GenericInstanceType ga:
                        var gb = (GenericInstanceType)b;
                        return ga.GenericArguments.Count == gb.GenericArguments.Count
                            && ga.GenericArguments.Zip(gb.GenericArguments, (x, y) => AreEqual(x, y, mode)).All(e => e);
                    case IModifierType ma:
                        return AreEqual(ma.ModifierType, ((IModifierType)b).ModifierType, mode);
                    case FunctionPointerType _:
                        return a.FullName == b.FullName;
                }
                return true;
            }

            return !(b is TypeSpecification) && !(b is GenericParameter) && a.Name == b.Name && a.Namespace == b.Namespace
                && (a.DeclaringType == null ? b.DeclaringType == null : AreEqual(a.DeclaringType, b.DeclaringType, mode));
        }
    }

    public class MethodReferenceComparer : IEqualityComparer<MethodReference>
    {
        public bool Equals(MethodReference x, MethodReference y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null || x.Name != y.Name || !TypeReferenceEqualityComparer.AreEqual(x.DeclaringType, y.DeclaringType)
                || !AreSignaturesEqual(x, y) || (x is GenericInstanceMethod) != (y is GenericInstanceMethod))
                return false;
            return !(x is GenericInstanceMethod gx)
                || gx.GenericArguments.Zip(((GenericInstanceMethod)y).GenericArguments, (a, b) => TypeReferenceEqualityComparer.AreEqual(a, b)).All(e => e);
        }

        public int GetHashCode(MethodReference method) => method.Name.GetHashCode() * 31 + new TypeReferenceEqualityComparer().GetHashCode(method.DeclaringType);

        // Return type, parameter types, generic arity and instance-ness; not the name
        public static bool AreSignaturesEqual(MethodReference x, MethodReference y) =>
            x.HasThis == y.HasThis && SignaturesMatch(x, y);

        internal static bool SignaturesMatch(MethodReference x, MethodReference y) =>
            x.Parameters.Count == y.Parameters.Count
            && x.GenericParameters.Count == y.GenericParameters.Count
            && TypeReferenceEqualityComparer.AreEqual(x.ReturnType, y.ReturnType)
            && x.Parameters.Zip(y.Parameters, (a, b) => TypeReferenceEqualityComparer.AreEqual(a.ParameterType, b.ParameterType)).All(e => e);
    }

    public class AssemblyNameReferenceComparer : IEqualityComparer<AssemblyNameReference>
    {
        public bool Equals(AssemblyNameReference x, AssemblyNameReference y) => x?.Name == y?.Name;

        public int GetHashCode(AssemblyNameReference name) => name.Name.GetHashCode();
    }
}

namespace Unity.IL2CPP.Metadata
{
    public static class VirtualMethodResolution
    {
        public static bool MethodSignaturesMatchIgnoreStaticness(MethodDefinition a, MethodDefinition b) =>
            Common.MethodReferenceComparer.SignaturesMatch(a, b);
    }
}
