/*
 * An edit that Apply performs on a method and that CaptureAction records as a stats entry.
 */
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
	interface IModificationAction
	{
		BaseAppliedAction CaptureAction();
		void Apply(MethodDefinition method);

		string Name { get; }
	}
}
