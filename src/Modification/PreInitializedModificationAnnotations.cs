/*
 * Precomputes the recursive override lists for every method that the linker annotations record
 * override information for, so lookups become dictionary reads. Initialize must run before
 * GetOverridesRecursive, or every lookup finds nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mono.Cecil;
using Mono.Linker;
using AlreTro;

namespace AlreTro.Modification
{
	public class PreInitializedModificationAnnotations : ModificationAnnotations
	{
		private readonly Dictionary<MethodDefinition, List<OverrideInformation>> _overridesRecursive = new Dictionary<MethodDefinition, List<OverrideInformation>>();
		
		public PreInitializedModificationAnnotations(UnityLinkContext context) : base(context)
		{
		}

		internal void Initialize()
		{
			CollectAllRecursiveOverrideInformation();
		}

		public override List<OverrideInformation> GetOverridesRecursive(MethodDefinition resolvedMethod)
		{
			if (_overridesRecursive.TryGetValue(resolvedMethod, out var overrides))
				return overrides;
			// Empty results are never stored, so a method without overrides yields null here,
			// where the base class gives an empty list.
			return null;
		}

		private void CollectAllRecursiveOverrideInformation()
		{
			Parallel.ForEach(_context.Annotations.MethodsWithOverrideInformation.ToArray(), method =>
			{
				var overrideInformation = CollectGetOverridesRecursive(method);
				if (overrideInformation == null || overrideInformation.Count == 0)
					return;
				// Methods are processed in parallel, so the lock serialises writes to the shared
				// dictionary.
				lock (_overridesRecursive)
				{
					_overridesRecursive[method] = overrideInformation;
				}
			});
		}
	}
}
