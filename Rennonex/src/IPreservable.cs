/*
 * Contract for objects that can be converted to and restored from a preserved form of type T.
 */
namespace Rennonex
{
	public interface IPreservable<T> where T : IPreserved
	{
		void FromPreserved(T preserved);

		T ToPreserved();
	}
}
