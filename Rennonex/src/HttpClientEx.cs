/*
 * Static HTTP helpers built on HttpWebRequest, with every request going through Send, which
 * applies the headers, writes a body for methods other than GET and HEAD and returns the response.
 * The public methods then read the body as UTF-8, collect Set-Cookie pairs or read Content-Length.
 * GetLicenseString is the only one that turns an HTTP error response into its body instead of
 * throwing.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Rennonex
{
	/// <summary>
	/// HTTP through HttpWebRequest: an HTTP error surfaces as a WebException whose Response is the HttpWebResponse.
	/// </summary>
#pragma warning disable SYSLIB0014
	public static class HttpClientEx
	{
		public static string GetString(string url, string method = "GET", string postData = null, Dictionary<string, string> headers = null)
		{
			// Disposing the response after reading releases the connection.
			using var response = Send(url, method, postData, headers);
			return ParseWebResponse(response);
		}

		/// <summary>
		/// A non-null dictionary becomes a JSON object body; null means no body text.
		/// </summary>
		public static string GetString(string url, string method, Dictionary<string, object> postData, Dictionary<string, string> headers)
			=> GetString(url, method, postData == null ? null : JsonConvert.SerializeObject(postData), headers);

		/// <summary>As GetString, but an HTTP error answers its body, which carries the server's reason.</summary>
		public static string GetLicenseString(string url, string method, string postData, Dictionary<string, string> headers)
		{
			try
			{
				return GetString(url, method, postData, headers);
			}
			catch (WebException e) when (e.Response is HttpWebResponse response)
			{
				// Only WebExceptions that carry an HTTP response are caught; failures without a
				// response still throw.
				return ParseWebResponse(response);
			}
		}

		public static string GetStringWithHeader(string url, out Dictionary<string, string> cookies)
		{
			using var response = Send(url, "GET", null, null);
			cookies = new Dictionary<string, string>();
			// GetValues returns null when there is no Set-Cookie header, hence the empty fallback.
			foreach (var setCookie in response.Headers.GetValues("Set-Cookie") ?? Array.Empty<string>())
			{
				// Only the part before the first ';' is kept, and it is split at the first '=', so
				// "sid=a=b; Path=/" yields key "sid" and value "a=b"; a later cookie with the same
				// name overwrites an earlier one.
				var pair = setCookie.Split(';')[0].Split('=', 2);
				if (pair.Length == 2)
					cookies[pair[0].Trim()] = pair[1].Trim();
			}
			return ParseWebResponse(response);
		}

		public static string ParseWebResponse(HttpWebResponse response)
		{
			using var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
			return reader.ReadToEnd();
		}

		public static long ReadContentLength(string url)
		{
			using var response = Send(url, "HEAD", null, null);
			// HttpWebResponse reports -1 when the server sends no Content-Length.
			return response.ContentLength;
		}

		private static HttpWebResponse Send(string url, string method, string postData, Dictionary<string, string> headers)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = method;
			request.AutomaticDecompression = DecompressionMethods.All;
			request.UserAgent = "Mozilla/5.0";
			foreach (var header in headers ?? new Dictionary<string, string>())
			{
				// Headers with null values are skipped rather than sent empty.
				if (header.Value == null)
					continue;
				// Host and Content-Type are restricted headers on HttpWebRequest and must be set
				// through their properties; setting them through Headers throws.
				if (header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
					request.Host = header.Value;
				else if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
					request.ContentType = header.Value;
				else
					request.Headers[header.Key] = header.Value;
			}

			// Every other method gets a body, empty when postData is null, with an explicit
			// Content-Length.
			if (method != "GET" && method != "HEAD")
			{
				var body = Encoding.UTF8.GetBytes(postData ?? string.Empty);
				// JSON is the default only when the headers named no Content-Type.
				request.ContentType ??= "application/json";
				request.ContentLength = body.Length;
				using var stream = request.GetRequestStream();
				stream.Write(body, 0, body.Length);
			}

			// GetResponse throws a WebException for error status codes, which GetLicenseString
			// catches.
			return (HttpWebResponse)request.GetResponse();
		}
	}
#pragma warning restore SYSLIB0014
}
