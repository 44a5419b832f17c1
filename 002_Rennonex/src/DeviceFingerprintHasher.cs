namespace Rennonex
{
	public static class DeviceFingerprintHasher
	{
		public static string CreateDeviceId(string[] identifiers) => throw new NotImplementedException();
	}
}
