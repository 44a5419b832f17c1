using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Rennonex
{
	public static class StringExtensions
	{
		public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

		public static bool NotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);

		public static bool IsNumeric(this string value) => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);

		/// <summary>The text after the first <paramref name="start"/>, or null when it is absent.</summary>
		public static string JustAfter(this string value, string start)
		{
			var index = value?.IndexOf(start, StringComparison.Ordinal) ?? -1;
			return index < 0 ? null : value.Substring(index + start.Length);
		}

		/// <summary>The text after the first <paramref name="start"/> up to the next <paramref name="end"/>.</summary>
		public static string JustAfter(this string value, string start, string end)
		{
			var after = value.JustAfter(start);
			return after?.JustBefore(end);
		}

		/// <summary>The text before the first <paramref name="end"/>, or the whole text when it is absent.</summary>
		public static string JustBefore(this string value, string end)
		{
			var index = value?.IndexOf(end, StringComparison.Ordinal) ?? -1;
			return index < 0 ? value : value.Substring(0, index);
		}

		public static string StripHtmlTags(this string value) => value == null ? null : Regex.Replace(value, "<[^>]*>", string.Empty);

		public static string ToBase64(this string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

		public static int ToInt32(this string value) => int.Parse(value, CultureInfo.InvariantCulture);

		public static long ToInt64(this string value) => long.Parse(value, CultureInfo.InvariantCulture);

		public static string UrlDecode(this string value) => WebUtility.UrlDecode(value);
	}
}
