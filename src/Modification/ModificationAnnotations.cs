/*
 * Gathers a method's full override chain from the linker annotations into one list. Subclasses can
 * replace the public lookup, and the protected collector stays available to them.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using AlreTro;

namespace AlreTro.Modification
{
	public class ModificationAnnotations
	{
		protected readonly UnityLinkContext _context;

		public ModificationAnnotations(UnityLinkContext context)
		{
			_context = context;
		}
		
		public virtual List<OverrideInformation> GetOverridesRecursive(MethodDefinition resolvedMethod)
		{
			return CollectGetOverridesRecursive(resolvedMethod);
		}
		
		protected List<OverrideInformation> CollectGetOverridesRecursive(MethodDefinition resolvedMethod)
		{
			var result = new List<OverrideInformation>();
			
			CollectGetOverridesRecursive(resolvedMethod, result);

			return result;
		}

		/// <summary>
		/// Direct overrides are added first, then each one's overrides in turn: if A is overridden
		/// by B and C, and B by D, the result is [B, C, D]. A method with no recorded overrides
		/// adds nothing, so the caller gets an empty list.
		/// </summary>
		private void CollectGetOverridesRecursive(MethodDefinition resolvedMethod, List<OverrideInformation> result)
		{
			var overrides = _context.Annotations.GetOverrides(resolvedMethod);
			if (overrides != null)
			{
				result.AddRange(overrides);
				foreach (var over in overrides)
				{
					CollectGetOverridesRecursive(over.Override, result);
				}
			}
		}
	}
}
