/*
 * Reasons a dependency can be recorded for, with None as the zero value.
 */
namespace AlreTro.EngineStripping.Reporting 
{
	public enum DependencyReason 
	{
		None,
		InScene,
		IsUnityObjectAndMemberMarked,
		IsUnityObjectAndRequiredByNativeMemberMarked,
		IsUnityObjectAndTypeMarkedInRequiredManner,
		ModuleReference,
		EditorSetting,
		NonstrippableModule
	}
}
