/*
 * Carries an HTTP status, and its message holds the status's number and name, such as "(503
 * ServiceUnavailable)".
 */
using System.Net;

namespace Rennonex
{
	public class ServiceUnavailableException : Exception
	{
		public ServiceUnavailableException(HttpStatusCode statusCode) : base($"The licence service is unavailable ({(int)statusCode} {statusCode}).")
			=> StatusCode = statusCode;

		public HttpStatusCode StatusCode { get; }
	}
}
