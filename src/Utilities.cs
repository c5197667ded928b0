/*
 * Provides attribute checks that compare only the attribute type's namespace and name strings,
 * with no resolution. HasRequiredByNative also reads constructor arguments and properties to find
 * out whether the native requirement is optional. The field helpers walk a type, its base chain,
 * its fields' types and generic arguments. They share one processed set so that a type's fields
 * are enumerated only once per walk.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using AlreTro.StrippingControls;
using AlreTro.Steps;

namespace AlreTro
{
    internal static class Utilities
    {
        /// <summary>
        /// True only for the six listed attribute names in Windows.Foundation.Metadata; any other
        /// namespace or name returns false.
        /// </summary>
        public static bool IsWindowsRuntimeAttribute(CustomAttribute ca)
        {
           if (ca.AttributeType.Namespace == "Windows.Foundation.Metadata")
            {
                switch (ca.AttributeType.Name)
                {
                    case "ActivatableAttribute":
                    case "ComposableAttribute":
                    case "DefaultAttribute":
                    case "GuidAttribute":
                    case "OverridableAttribute":
                    case "StaticAttribute":
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the attribute is any of eight marker kinds: runtime-initialize-on-load,
        /// preserve, preserve-body, required-by-native, used-by-native, always-link-assembly,
        /// serialize-field or serialize-reference.
        /// </summary>
        public static bool IsLinkTimeAttribute(CustomAttribute ca)
        {
            if (AttributeHelpers.IsRuntimeInitializeOnLoadMethodAttribute(ca.AttributeType))
                return true;
            if (AttributeHelpers.IsPreserveAttribute(ca.AttributeType))
                return true;
            if (ModificationStep.IsPreserveBodyAttribute(ca.AttributeType))
                return true;
            if (IsRequiredByNativeAttribute(ca.AttributeType))
                return true;
            if (IsUsedByNativeAttribute(ca.AttributeType))
                return true;
            if (IsAlwaysLinkAssemblyAttribute(ca.AttributeType))
                return true;
            if (IsSerializeField(ca.AttributeType))
                return true;
            if (IsSerializeReference(ca.AttributeType))
                return true;

            return false;
        }

        public static IEnumerable<T> WithRequiredByNative<T>(this IEnumerable<T> collection) where T : ICustomAttributeProvider
        {
            // Lazy filter: HasRequiredByNative runs for each item only as the result is
            // enumerated.
            return collection.Where(item => HasRequiredByNative(item));
        }

        public static bool HasUsedByNative(ICustomAttributeProvider provider)
        {
            return provider.CustomAttributes.Any(attr => IsUsedByNativeAttribute(attr.AttributeType));
        }

        public static bool HasRequiredByNative(ICustomAttributeProvider provider)
        {
            // Only the first matching attribute on the provider decides the result.
            var attr = provider.CustomAttributes.FirstOrDefault(a => IsRequiredByNativeAttribute(a.AttributeType));
            if (attr == null)
                return false;

            // No arguments and no properties: required. For example, a bare attribute returns
            // true.
            if (!attr.HasConstructorArguments && !attr.HasProperties)
                return true;

            if (attr.ConstructorArguments.Count == 1)
            {
                var ctorValue = attr.ConstructorArguments[0].Value;
                switch (ctorValue)
                {
                    // A single bool is the optional flag, so a constructor argument of true
                    // returns false.
                    case bool optional:
                        return !optional;
                    // A single string with no properties counts as required. A string with
                    // properties goes to the default branch and then to the property scan below.
                    case string s when attr.Properties.Count == 0:
                        return true;
                    default:
                    {
                        // A single non-bool argument that has properties breaks out and is decided
                        // by the property scan at the end.
                        if (attr.Properties.Count == 0)
                        {
                            // If this assert is triggered, we have a RequiredByNative attribute declaration 
                            // with a single constructor argument, but which is neither a bool nor a string, and has no properties.
                            // Need to handle this case. Add another if() case above that handles this scenario.
                            throw new System.InvalidOperationException($"Unhandled RequireByNativeCodeAttribute one parameter constructor.  : {attr.Constructor}");
                        }
                        break;
                    }
                } // switch (ctorValue)
            } // if constructor argument count == 1

            if (attr.ConstructorArguments.Count == 2)
            {
                // With two arguments the second must be the bool flag. For example, a string and
                // true returns false.
                if (attr.ConstructorArguments[1].Value is bool optional)
                    return !optional;
                throw new System.InvalidOperationException($"Unhandled RequireByNativeCodeAttribute two parameter constructor : {attr.Constructor}");
            }

            if (attr.ConstructorArguments.Count > 2)
                throw new System.InvalidOperationException($"Unhandled RequireByNativeCodeAttribute constructor with {attr.ConstructorArguments.Count} parameters : {attr.Constructor}");

            // The first property named Optional decides and its value is cast to bool. With no
            // such property the attribute counts as required.
            foreach (var option in attr.Properties)
            {
                if (option.Name == "Optional")
                    return !(bool) option.Argument.Value;
            }

            return true;
        }

        public static bool IsRequiredByNativeAttribute(TypeReference type)
        {
            return type.Namespace == "UnityEngine.Scripting" && type.Name == "RequiredByNativeCodeAttribute";
        }

        public static bool IsUsedByNativeAttribute(TypeReference type)
        {
            return type.Namespace == "UnityEngine.Scripting" && type.Name == "UsedByNativeCodeAttribute";
        }

        public static bool IsAlwaysLinkAssemblyAttribute(TypeReference type)
        {
            return type.Namespace == "UnityEngine.Scripting" && type.Name == "AlwaysLinkAssemblyAttribute";
        }

        public static bool IsSerializeField(TypeReference type)
        {
            return type.Namespace == "UnityEngine" && type.Name == "SerializeField";
        }

        public static bool IsSerializeReference(TypeReference type)
        {
            return type.Namespace == "UnityEngine" && type.Name == "SerializeReference";
        }

        /// <summary>
        /// Yields each field of the type and its base types, then recursively the fields of each
        /// field's type, then those of any generic arguments. The shared processed set stops
        /// repeats. For example, for class Node { Node next; } the field next is yielded once,
        /// because the recursion into Node finds it already processed. A type that Resolve cannot
        /// find contributes no fields.
        /// </summary>
        public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(UnityLinkContext context, TypeReference fieldType,
            HashSet<TypeDefinition> processed = null)
        {
            processed = processed ?? new HashSet<TypeDefinition>();
            foreach (var field in AllFieldsOf(context, fieldType.Resolve(), processed))
            {
                yield return field;

                foreach (var nested in AllFieldsOfPossibleNestedType(context, field.FieldType, processed))
                {
                    yield return nested;
                }
            }

            // Generic arguments are walked as well, so for a List of Foo, the fields of Foo are
            // included.
            if (fieldType is GenericInstanceType genericInstance)
            {
                foreach (var argument in genericInstance.GenericArguments)
                {
                    foreach (var nested in AllFieldsOfPossibleNestedType(context, argument, processed))
                    {
                        yield return nested;
                    }
                }
            }
        }

        public static IEnumerable<FieldDefinition> AllFieldsOf(UnityLinkContext context, TypeDefinition typeDefinition, HashSet<TypeDefinition> processed = null)
        {
            if (processed == null)
                processed = new HashSet<TypeDefinition>();

            // Only the starting type is recorded, not its base types, so a base class's fields can
            // be yielded again when reached through another derived type.
            if (processed.Contains(typeDefinition))
                yield break;

            processed.Add(typeDefinition);
            foreach (var type in HierarchyChainFor(context, typeDefinition))
            {
                foreach (var field in type.Fields)
                {
                    yield return field;
                }
            }
        }

        /// <summary>
        /// Yields the type and then each base type up the chain, stopping at a type with no
        /// BaseType.
        /// </summary>
        private static IEnumerable<TypeDefinition> HierarchyChainFor(UnityLinkContext context, TypeDefinition typeDefinition)
        {
            if (typeDefinition == null)
                yield break;

            yield return typeDefinition;

            if (typeDefinition.BaseType == null)
                yield break;

            var parentType = typeDefinition.BaseType.Resolve();
            // A base type that cannot be resolved throws here, while an unresolved field type is
            // skipped silently elsewhere.
            if (parentType == null)
                throw new StrippingResolutionException(typeDefinition, context);

            foreach (var type in HierarchyChainFor(context, parentType))
                yield return type;
        }
    }
}
