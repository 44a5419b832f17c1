/*
 * Marker interface with no members, used as the constraint on the preserved form in IPreservable.
 */
namespace Rennonex
{
	public interface IPreserved
	{
	}
}
