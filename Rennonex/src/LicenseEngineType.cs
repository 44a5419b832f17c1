/*
 * Two licence engine kinds: Legacy is 0 and Current is 1.
 */
namespace Rennonex
{
	public enum LicenseEngineType
	{
		Legacy,
		Current
	}
}
