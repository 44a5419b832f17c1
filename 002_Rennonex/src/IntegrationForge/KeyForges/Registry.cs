using Microsoft.Win32;

namespace Rennonex.IntegrationForge.KeyForges
{
	public static class Registry
	{
		public static bool HasValue(RegistryKey root, string subKey, string name) => throw new NotImplementedException();
		public static T GetValue<T>(RegistryKey root, string subKey, string name) => throw new NotImplementedException();
		public static void SetValue(RegistryKey root, string subKey, string name, object value, RegistryValueKind kind) => throw new NotImplementedException();
		public static void DeleteValue(RegistryKey root, string subKey, string name) => throw new NotImplementedException();
	}
}
