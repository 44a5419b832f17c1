/*
 * An exception that carries only a message, with no inner exception.
 */
namespace Rennonex.TalviNia
{
	public class TalviNiaException : Exception
	{
		public TalviNiaException(string message) : base(message)
		{
		}
	}
}
