/*
 * Converts Unix seconds to local time; the string form returns null for text that is not a whole
 * number.
 */
namespace Rennonex
{
	public static class DateTimeUtil
	{
		public static DateTime? UnixTimeStampToDateTime(this string unixTimeStamp)
			=> long.TryParse(unixTimeStamp, out var seconds) ? UnixTimeStampToDateTime(seconds) : null;

		public static DateTime? UnixTimeStampToDateTime(long unixTimeStamp)
			=> DateTimeOffset.FromUnixTimeSeconds(unixTimeStamp).LocalDateTime;
	}
}
