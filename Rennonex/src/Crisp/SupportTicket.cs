/*
 * Holds support ticket data; Validate collects every missing or malformed field instead of
 * stopping at the first. From is serialized under the name email.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Rennonex.Crisp
{
	public class SupportTicket
	{
		public string Name { get; set; }
		[JsonProperty("email")]
		public string From { get; set; }
		public string Subject { get; set; }
		public string Message { get; set; }
		public List<TicketAttachment> Attachments { get; set; }
		public TicketTypes Type { get; set; }
		public string AppVersion { get; set; }
		public string AppLanguageCode { get; set; }

		public bool Validate(out string[] errors)
		{
			var found = new List<string>();
			if (string.IsNullOrWhiteSpace(Name))
				found.Add("Name is required");
			if (string.IsNullOrWhiteSpace(From))
				found.Add("Email is required");
			else if (!Regex.IsMatch(From, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
				found.Add("Email is not a valid address");
			if (string.IsNullOrWhiteSpace(Subject))
				found.Add("Subject is required");
			if (string.IsNullOrWhiteSpace(Message))
				found.Add("Message is required");
			errors = found.ToArray();
			return errors.Length == 0;
		}
	}
}
