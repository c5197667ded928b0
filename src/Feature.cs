/*
 * Named features numbered from 1 in declaration order, with All as 0. These are not bit flags.
 */
namespace AlreTro {

	public enum Feature
	{
		All = 0,
		EmptyNonReturningMethodRemoval,
		EmptyScopeRemoval,
		UnreachableBranchRemoval,
		PlatformFixing,
		ArchitectureFixing,
		Inlining,
		InlineGetters,
		InlineSetters,
		ConstantCompareReduction,
		CleanupStrandedUnusedStores,
		CleanupEmptyBranches,
		CleanupUnusedLocals,
	}
}
