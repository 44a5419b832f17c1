/*
 * Decodes HTML entities in text, turning "&amp;" into "&".
 */
using System.Net;

namespace Rennonex
{
	public static class ParsingHelper
	{
		public static string UnescapeHtmlEntities(this string text) => WebUtility.HtmlDecode(text);
	}
}
