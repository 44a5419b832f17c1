using System.Security.Cryptography;
using System.Text;

namespace Rennonex
{
	public static class DeviceFingerprintHasher
	{
		/// <summary>The same hex digest for the same identifiers, in their order.</summary>
		public static string CreateDeviceId(string[] identifiers)
			=> Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", identifiers)))).ToLowerInvariant();
	}
}
