/*
 * Callbacks a modification pass offers: requeue a method after its dependencies, ask whether it
 * could be processed further, and test linkability.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro.Modification
{
	public interface IModificationPass
	{
		void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies);
		bool CouldBeProcessedFurther(MethodDefinition method);
		bool IsLinkableMethod(MethodDefinition method);
	}
}
