/*
 * Outcome of one pass over a method; Modifications.log counts these per method.
 */
namespace AlreTro.Modification
{
	public enum PassResult
	{
		NoneAvailable,
		Modified,
		WaitingOnDependencies
	}
}
