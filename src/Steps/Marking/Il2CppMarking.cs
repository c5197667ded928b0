using Mono.Cecil;
using Unity.IL2CPP;

namespace AlreTro.Steps.Marking
{
    public class Il2CppMarking : BaseMarkStepExtension
    {
        public Il2CppMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // For IL2CPP compilation a lot of compiler options are controlled via attributes
            if (CompilerServicesSupport.IsSetOptionAttribute(ca))
            {
                value = true;
                return true;
            }

            if (Context.KeepUsedAttributeTypesOnly && ca.AttributeType.Name == "ContextStaticAttribute" && ca.AttributeType.Namespace == "System")
            {
                value = false;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
