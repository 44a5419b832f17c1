/*
 * Process-wide, settable holders for a list of API keys and the current key.
 */
namespace Rennonex.Data
{
	public static class YouTubeApi
	{
		public static List<string> ApiKeys { get; } = new();
		public static string ApiKey { get; set; }
	}
}
