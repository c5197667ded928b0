/*
 * Four collector kinds, with None as the zero default.
 */
namespace AlreTro.Modification.Stack
{
	internal enum CollectorType 
	{
		None,
		Dup,
		Skip,
		Collect
	}
}
