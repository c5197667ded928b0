/*
 * Combinable bit flags: None is 0, AllowDebugging is 2 and Development is 4.
 */
namespace AlreTro {
	
	[System.Flags]
	public enum EditorSettingsFlags {
		None = 0,
		
		AllowDebugging = 1 << 1,
		Development = 1 << 2,
	}
}
