/*
 * Changes how linked-away method bodies are rewritten. The method loses the Synchronized and
 * AggressiveInlining flags and gains NoInlining. Its body is replaced with code that throws the
 * constructor's exception with the message "linked away", along with a cause string.
 */
using Mono.Cecil;
using AlreTro.Modification;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
	public class UnityCodeRewriterStep : CodeRewriterStep
	{
		public UnityLinkContext Context
		{
			get { return (UnityLinkContext) base.Context; }
		}

		public const string FeatureNameUnreachableDueToTypeNeverInstantiated = "UnreachableDueToTypeNeverInstantiated";

		protected override void RewriteBodyToLinkedAway(MethodDefinition method)
		{
			method.ImplAttributes &= ~(MethodImplAttributes.Synchronized | MethodImplAttributes.AggressiveInlining);
			method.ImplAttributes |= MethodImplAttributes.NoInlining;

			var exceptionCtor = Context.MarkedKnownMembers.NotSupportedExceptionCtorString;
			// The constructor is imported into the method's own module, because the reference may
			// come from another module.
			exceptionCtor = method.DeclaringType.Module.ImportReference(exceptionCtor);

			string causeString = DetermineFeatureName(method);
			LightBodyEditor.ReplaceBody(Context,
				method,
				causeString,
				new ReplacementInstruction(OpCodes.Ldstr, "linked away"),
				new ReplacementInstruction(OpCodes.Newobj, exceptionCtor),
				new ReplacementInstruction(OpCodes.Throw));
		}

		private string DetermineFeatureName(MethodDefinition method)
		{
			// Only an instance method on a type never instantiated gets the feature name; static
			// methods and methods on instantiated types get "N/A".
			if (!method.IsStatic && !Annotations.IsInstantiated(method.DeclaringType))
				return FeatureNameUnreachableDueToTypeNeverInstantiated;
			return "N/A";
		}
	}
}
