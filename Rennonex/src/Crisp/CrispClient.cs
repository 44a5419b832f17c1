using Newtonsoft.Json.Linq;

namespace Rennonex.Crisp
{
	/// <summary>Posts problem reports to the support-ticket service.</summary>
	public class CrispClient
	{
		private const string TicketsUrl = "https://support.example/api/tickets";

		public static CrispClient Instance { get; } = new();

		/// <summary>Sends the ticket with its attachments; a refusal throws the WebException carrying the service's answer.</summary>
		public void PostTicket(SupportTicket ticket)
		{
			var answer = HttpClientEx.GetString(TicketsUrl, "POST", ticket.ToJson(false));
			Log.Info($"Support ticket {JObject.Parse(answer)["id"]} sent");
		}
	}
}
