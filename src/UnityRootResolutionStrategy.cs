/*
 * Four root resolution strategies numbered 0 to 3, with UltraConservative first.
 */
namespace AlreTro {
	
	
	public enum UnityRootResolutionStrategy {
		UltraConservative,
		LessConservative,
		RootMonoBehaviours,
		TypesInScenes,
		
	}
}
