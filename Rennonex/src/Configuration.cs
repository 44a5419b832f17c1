/*
 * Values loads lazily on first use, taking the defaults and overriding them with each known,
 * non-null key read from settings.json. Every access goes through SyncRoot. SetValue stores a
 * change and writes the whole file unless save is false, then raises PropertyChanged with a null
 * sender outside the lock. Only keys present in Defaults can be read from the file or set.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Rennonex
{
	/// <summary>
	/// The settings, kept as JSON in Application.LocalApplicationDataFolder. Every key has a default.
	/// </summary>
	public static class Configuration
	{
		private static readonly object SyncRoot = new();

		/// <summary>
		/// These entries are also the set of valid keys; enum settings are kept as int, the same
		/// way SetValue stores them.
		/// </summary>
		private static readonly Dictionary<string, object> Defaults = new()
		{
			{ "Language", "en" },
			{ "VideoDownloadFolder", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify) },
			{ "AudioDownloadFolder", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.DoNotVerify) },
			{ "OrderBy", "date" },
			{ "MaxSimultaneousDownloads", 3 },
			{ "DeleteDownloadFiles", 0 },
			{ "CloseButtonAction", 0 },
			{ "DownloadLocationOption", 0 },
			{ "LastQualityUsed", 0 },
			{ "LastActionUsed", 0 },
			{ "Autodownload", 0 },
			{ "Theme", 0 },
			{ "UiMode", 0 },
			{ "LongConversionAction", (int)LongConversionOptions.Unset },
			{ "DeleteToTrash", false },
			{ "IgnorePlaylistReference", false },
			{ "EnumeratePlaylistItems", false },
			{ "TrialRequested", false },
			{ "TrialActivated", false },
			{ "EmbedSubtitles", false },
			{ "SoundNotification", true },
			{ "ToastNotification", true },
			{ "ClearDownloads", false },
			{ "StartWithWindows", false },
			{ "RememberLastQualityUsed", true },
			{ "ShowUiModeHint", true },
			{ "ShowMessageOfDay", true },
			{ "ShowHistory", true },
			{ "VideosDownloaded", 0 },
			{ "PlaylistsDownloaded", 0 },
			{ "DownloadTimestamp", DateTime.MinValue }
		};

		private static Dictionary<string, object> _values;

		public static event EventHandler<Download.Engine.PropertyChangedEventArgs> PropertyChanged;

		/// <summary>Keys kept in memory only, never written to the settings file.</summary>
		public static ICollection<string> IgnoredProperties { get; } = new HashSet<string>();

		private static string SettingsFile => Path.Combine(Application.LocalApplicationDataFolder, "settings.json");

		private static Dictionary<string, object> Values
		{
			get
			{
				if (_values != null)
					return _values;

				// Starting from the defaults keeps keys that are missing from the file at their
				// defaults.
				_values = new Dictionary<string, object>(Defaults);
				if (File.Exists(SettingsFile))
				{
					try
					{
						var saved = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(SettingsFile));
						// Unknown keys and nulls in the file are skipped.
						foreach (var pair in saved.Where(p => Defaults.ContainsKey(p.Key) && p.Value != null))
							_values[pair.Key] = pair.Value;
					}
					catch (Exception ex)
					{
						// A file that cannot be read or parsed leaves all defaults in place.
						Log.Error("Settings could not be read; defaults are used", ex);
					}
				}
				return _values;
			}
		}

		/// <summary>
		/// Returns a copy, so callers can enumerate it without the lock.
		/// </summary>
		public static object Get()
		{
			lock (SyncRoot)
				return Values.ToDictionary(p => p.Key, p => p.Value);
		}

		public static T GetValue<T>(string key)
		{
			object value;
			lock (SyncRoot)
			{
				if (!Values.TryGetValue(key, out value))
					throw new KeyNotFoundException($"Unknown setting '{key}'");
			}

			// Values read from the file come back as Json.NET types, e.g. 3 as long, which
			// ChangeType turns into the int asked for.
			if (value is T typed)
				return typed;
			if (typeof(T) == typeof(string))
				return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
			return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		public static void SetValue<T>(string key, T value, bool save = true)
		{
			if (!Defaults.ContainsKey(key))
				throw new KeyNotFoundException($"Unknown setting '{key}'");

			lock (SyncRoot)
			{
				// Enums are stored as their int value, matching the int defaults and how they are
				// saved.
				Values[key] = value is Enum ? System.Convert.ToInt32(value) : value;
				// With save false the change stays in memory until a later save.
				if (save)
					Save();
			}

			PropertyChanged?.Invoke(null, new Download.Engine.PropertyChangedEventArgs(key));
		}

		private static void Save()
		{
			// Drops IgnoredProperties and rewrites the whole file; callers hold SyncRoot.
			var persisted = Values.Where(p => !IgnoredProperties.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
			File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(persisted, Formatting.Indented));
		}
	}
}
