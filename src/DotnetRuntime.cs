/*
 * Names a .NET runtime choice, Il2Cpp or Mono, with Undefined as the zero default.
 */
namespace AlreTro {
	
	public enum DotnetRuntime {
		Undefined,
		Il2Cpp,
		Mono,
	}
}
