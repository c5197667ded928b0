using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps.Marking
{
	public class TinyStandardMarking : BaseMarkStepExtension
	{
		public TinyStandardMarking(IMarkStepCallbacks callbacks)
			: base(callbacks)
		{
		}

		public override bool ShouldSkipMethodRequiredForInstantiatedType(MethodDefinition method, out bool value)
		{
			// tinystandard has an inaccurate definition of 'Object::Finalize' (it's decorated with [SecuritySafeCritical]
			// which the non-tiny framework variants aren't) so normally it doesn't mark it. we always need 'Object::Finalize'
			// to be marked if we mark object to build succesfully, however.
			//
			if (method.IsFinalizer())
			{
				// Finalizers are never skipped here, whatever the base would decide; every other
				// method keeps the base's answer.
				value = false;
				return true;
			}

			return base.ShouldSkipMethodRequiredForInstantiatedType(method, out value);
		}
	}
}
