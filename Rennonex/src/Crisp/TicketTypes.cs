/*
 * Ticket visibility; Private is the only value and the default.
 */
namespace Rennonex.Crisp
{
	public enum TicketTypes
	{
		Private
	}
}
