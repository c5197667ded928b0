/*
 * Const assembly names for five engine modules: analytics, performance reporting, connect, crash
 * reporting and VR. Consts are copied into each call site.
 */
namespace AlreTro.EngineStripping
{
	static class SpecialModules
	{
		public const string AnalyticsAssemblyName = "UnityEngine.UnityAnalyticsModule";
		public const string PerformanceReportingAssemblyName = "UnityEngine.PerformanceReportingModule";
		public const string UnityConnectAssemblyName = "UnityEngine.UnityConnectModule";
		public const string CrashReportingAssemblyName = "UnityEngine.CrashReportingModule";
		public const string VRAssemblyName = "UnityEngine.VRModule";
	}
}
