/*
 * Three stub options, with None as the zero default.
 */
namespace AlreTro {

	
	public enum StubAction {
		None,
		IfNotUsed,
		Force,
	}
}
