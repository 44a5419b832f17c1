/*
 * Thin helpers that open a sub-key of a given registry root for a single value operation and
 * dispose it afterwards. A missing key or value is tolerated on read and on delete, and SetValue
 * creates the sub-key when it is absent.
 */
using System.Globalization;
using Microsoft.Win32;

namespace Rennonex.IntegrationForge.KeyForges
{
	/// <summary>Values under a sub-key of a registry root.</summary>
	public static class Registry
	{
		public static bool HasValue(RegistryKey root, string subKey, string name)
		{
			using var key = root.OpenSubKey(subKey);
			return key?.GetValue(name) != null;
		}

		public static T GetValue<T>(RegistryKey root, string subKey, string name)
		{
			using var key = root.OpenSubKey(subKey);
			var value = key?.GetValue(name);
			// A missing sub-key or value gives default(T); otherwise the value is converted with
			// the invariant culture, so a stored string "42" read as int gives 42.
			return value == null ? default : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		public static void SetValue(RegistryKey root, string subKey, string name, object value, RegistryValueKind kind)
		{
			// CreateSubKey opens the sub-key for writing, creating it if needed.
			using var key = root.CreateSubKey(subKey);
			key.SetValue(name, value, kind);
		}

		public static void DeleteValue(RegistryKey root, string subKey, string name)
		{
			using var key = root.OpenSubKey(subKey, true);
			// The key is opened writable; the false argument and the null check make a missing
			// value or key a no-op.
			key?.DeleteValue(name, false);
		}
	}
}
