// Stand-in for the GameAnalytics SDK (namespace GameAnalyticsSDK.Net), which is not served here:
// only the members the code calls, recording each event to the program's log.
namespace GameAnalyticsSDK.Net
{
	public enum EGAErrorSeverity
	{
		Undefined,
		Debug,
		Info,
		Warning,
		Error,
		Critical
	}

	public static class GameAnalytics
	{
		public static void AddDesignEvent(string eventId, IDictionary<string, object> customFields = null, bool mergeFields = false)
			=> Rennonex.Log.Info($"analytics design event {eventId}");

		public static void AddDesignEvent(string eventId, double value, IDictionary<string, object> customFields = null, bool mergeFields = false)
			=> Rennonex.Log.Info($"analytics design event {eventId} = {value}");

		public static void AddErrorEvent(EGAErrorSeverity severity, string message, IDictionary<string, object> customFields = null, bool mergeFields = false)
			=> Rennonex.Log.Info($"analytics error event {severity}: {message}");
	}
}
