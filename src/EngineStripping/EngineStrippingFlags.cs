/*
 * Five enable options, numbered 0 to 4 in declaration order and not combinable as bit flags.
 */
namespace AlreTro.EngineStripping {
	public enum EngineStrippingFlags {
		EnableAnalytics,
		EnablePerformanceReporting,
		EnableUnityConnect,
		EnableCrashReporting,
		EnableVR
    }

}
