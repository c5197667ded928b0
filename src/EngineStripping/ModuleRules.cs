using Mono.Cecil;
using AlreTro.EngineStripping.Reporting;

namespace AlreTro.EngineStripping
{
    public static class ModuleMarkingRules
    {
        // Using a member of a UnityEngine.Object in a module, or an extern method of a module, needs that module.
        public static bool RequiresMarkingOfModule(UnityLinkContext context, IMemberDefinition member)
        {
            var type = member.DeclaringType;
            var module = type == null ? null : context.EngineStripping.Resolve(type.Module.Assembly);
            if (module == null)
                return false;

            DependencyReason reason;
            if (MonoBehaviorUtilities.IsUnityObject(context, type))
                reason = Utilities.HasRequiredByNative(member) ? DependencyReason.IsUnityObjectAndRequiredByNativeMemberMarked : DependencyReason.IsUnityObjectAndMemberMarked;
            else if (member is MethodDefinition method && (method.IsInternalCall || method.IsPInvokeImpl))
                reason = DependencyReason.None;
            else
                return false;

            context.Annotations.EngineStripping.NoteCause(module, reason, member.FullName);
            return true;
        }
    }

    public static class ModuleDependencyRules
    {
        // Native-backed types: the editor must keep their native classes.
        public static bool ShouldRegisterAsDependency(UnityLinkContext context, TypeDefinition type)
        {
            return context.EngineStripping.IsUnityObjectInEngineModule(type) || Utilities.HasRequiredByNative(type) || Utilities.HasUsedByNative(type);
        }

        public static bool ShouldRegisterAsDependency(UnityLinkContext context, IMemberDefinition member)
        {
            return ShouldRegisterAsDependency(context, member.DeclaringType) || Utilities.HasRequiredByNative(member) || Utilities.HasUsedByNative(member);
        }
    }
}
