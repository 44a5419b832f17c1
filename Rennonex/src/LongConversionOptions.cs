/*
 * Four options with fixed numeric values; an uninitialised value of this type is Ok, because Ok is
 * 0, while Unset is 3.
 */
namespace Rennonex
{
	public enum LongConversionOptions
	{
		Ok = 0,
		UseWebm = 1,
		GoBack = 2,
		Unset = 3
	}
}
