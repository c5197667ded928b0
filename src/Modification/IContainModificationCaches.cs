/*
 * Cache hooks split into invariant caches and variant caches, which can also be cleared.
 */
namespace AlreTro.Modification
{
	interface IContainModificationCaches
	{
		void InitializeInvariantCaches();
		void InitializeVariantCaches();
		void ClearVariantCaches();
	}
}
