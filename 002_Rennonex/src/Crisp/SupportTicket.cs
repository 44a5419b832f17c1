namespace Rennonex.Crisp
{
	public class SupportTicket
	{
		public string Name { get; set; }
		public string From { get; set; }
		public string Subject { get; set; }
		public string Message { get; set; }
		public List<TicketAttachment> Attachments { get; set; }
		public TicketTypes Type { get; set; }
		public string AppVersion { get; set; }
		public string AppLanguageCode { get; set; }
		public bool Validate(out string[] errors) => throw new NotImplementedException();
	}
}
