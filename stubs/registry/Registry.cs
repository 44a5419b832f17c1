// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), which .NET has only on
// Windows (Registry.CurrentUser is null elsewhere). Compiled into the core when not building on Windows.
// Only the members the code calls. HKEY_CURRENT_USER is kept as JSON in the program's data folder
// (registry.json); HKEY_LOCAL_MACHINE is read-only and holds the machine's id (/etc/machine-id) as the
// MachineGuid that Windows keeps under SOFTWARE\Microsoft\Cryptography.
using System.Globalization;
using Newtonsoft.Json;

namespace Microsoft.Win32
{
	public static class Registry
	{
		public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", true);

		public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", false);
	}

	public sealed class RegistryKey : IDisposable
	{
		private static readonly object SyncRoot = new();

		private readonly string _path;
		private readonly bool _stored;

		internal RegistryKey(string path, bool stored)
		{
			_path = path;
			_stored = stored;
		}

		private static string StoreFile => Path.Combine(Rennonex.Application.LocalApplicationDataFolder, "registry.json");

		/// <summary>
		/// The view argument is ignored here, unlike Windows, where it picks the 32- or 64-bit
		/// registry.
		/// </summary>
		public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
			=> hKey == RegistryHive.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;

		/// <summary>
		/// Writable is ignored, so SetValue works either way, unlike Windows, which throws
		/// UnauthorizedAccessException on a key opened read-only. A key only named as part of a
		/// longer CreateSubKey path is not found here, though Windows creates each key on the path.
		/// </summary>
		public RegistryKey OpenSubKey(string name, bool writable = false)
		{
			var key = new RegistryKey(Combine(name), _stored);
			lock (SyncRoot)
				return key.Values(Load()) != null ? key : null;
		}

		public RegistryKey CreateSubKey(string subkey)
		{
			var key = new RegistryKey(Combine(subkey), _stored);
			lock (SyncRoot)
			{
				var hive = Load();
				if (key.Values(hive) == null)
					Save(hive, key._path, new Dictionary<string, object>());
			}
			return key;
		}

		public object GetValue(string name)
		{
			lock (SyncRoot)
				return Values(Load())?.GetValueOrDefault(name);
		}

		public void SetValue(string name, object value, RegistryValueKind valueKind)
		{
			lock (SyncRoot)
			{
				var hive = Load();
				var values = Values(hive) ?? new Dictionary<string, object>();
				values[name] = valueKind == RegistryValueKind.String ? Convert.ToString(value, CultureInfo.InvariantCulture) : value;
				Save(hive, _path, values);
			}
		}

		public void DeleteValue(string name, bool throwOnMissingValue)
		{
			lock (SyncRoot)
			{
				var hive = Load();
				var values = Values(hive);
				if (values == null || !values.Remove(name))
				{
					if (throwOnMissingValue)
						throw new ArgumentException($"No value named {name}");
					return;
				}
				Save(hive, _path, values);
			}
		}

		public void Dispose()
		{
		}

		private string Combine(string name) => _path + "\\" + name.Trim('\\');

		private Dictionary<string, object> Values(Dictionary<string, Dictionary<string, object>> hive)
			=> hive.Keys.FirstOrDefault(k => k.Equals(_path, StringComparison.OrdinalIgnoreCase)) is { } found ? hive[found] : null;

		private Dictionary<string, Dictionary<string, object>> Load()
		{
			if (!_stored)
			{
				var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
				return new() { [@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography"] = new() { ["MachineGuid"] = machineId } };
			}
			return File.Exists(StoreFile)
				? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(StoreFile))
				: new Dictionary<string, Dictionary<string, object>>();
		}

		private void Save(Dictionary<string, Dictionary<string, object>> hive, string path, Dictionary<string, object> values)
		{
			if (!_stored)
				throw new UnauthorizedAccessException($"{_path} is read-only");
			hive.Remove(hive.Keys.FirstOrDefault(k => k.Equals(path, StringComparison.OrdinalIgnoreCase)) ?? path);
			hive[path] = values;
			File.WriteAllText(StoreFile, JsonConvert.SerializeObject(hive, Formatting.Indented));
		}
	}
}
