namespace Rennonex.Crisp
{
	public class CrispClient
	{
		public static CrispClient Instance { get; } = new();
		public void PostTicket(SupportTicket ticket) => throw new NotImplementedException();
	}
}
