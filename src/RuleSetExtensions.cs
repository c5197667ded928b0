/*
 * Only RuleSet.Conservative uses the default descriptor directory.
 */
namespace AlreTro
{
	public static class RuleSetExtensions
	{
		public static bool UseDefaultDescriptorDirectory(this RuleSet rules)
		{
			return rules == RuleSet.Conservative;
		}
	}
}
