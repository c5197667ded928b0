/*
 * Recognizes attributes that control stripping. Most checks match only the attribute type's simple
 * name, whatever its namespace; the RuntimeInitializeOnLoadMethod check also requires the
 * UnityEngine namespace.
 */
using Mono.Cecil;
using AlreTro.Modification.Extensions;

namespace AlreTro.StrippingControls
{
    internal static class AttributeHelpers
    {
        public static bool IsRequiredInterface(CustomAttribute attribute)
        {
            return attribute.AttributeType.Name == "RequiredInterfaceAttribute";
        }

        public static bool IsRequireAttributeUsages(CustomAttribute attribute)
        {
            return attribute.AttributeType.Name == "RequireAttributeUsagesAttribute";
        }

        public static bool IsRequiredMember(CustomAttribute attribute)
        {
            return attribute.AttributeType.Name == "RequiredMemberAttribute";
        }

        public static bool IsPreserveAttribute(TypeReference attributeType)
        {
            if (attributeType.Name == "PreserveAttribute")
                return true;

            // Without a name match, the base type chain is walked by resolving each type in turn.
            // A type that cannot be resolved, or has no base, ends the walk with false. A subclass
            // at any depth of a type named PreserveAttribute matches.
            var def = attributeType.Resolve();

            if (def == null)
                return false;

            var baseType = def.BaseType;
            return baseType != null && IsPreserveAttribute(baseType);
        }

        public static bool IsRuntimeInitializeOnLoadMethodAttribute(TypeReference attributeType)
        {
            return attributeType.Namespace == "UnityEngine"
                && attributeType.Name == "RuntimeInitializeOnLoadMethodAttribute";
        }
    }
}
