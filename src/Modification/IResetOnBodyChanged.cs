/*
 * Implemented by objects whose cached state must be reset when a method body changes.
 */
namespace AlreTro.Modification
{
	public interface IResetOnBodyChanged
	{
		void ResetOnBodyChanged();
	}
}
