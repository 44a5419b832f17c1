/*
 * Gives the program's name, version, shared network monitor and per-user data paths; the folder
 * getter creates the folder on every read, so callers can write there at once.
 */
using System.Reflection;

namespace Rennonex
{
	public static class Application
	{
		public static string PublicName => "Rennonex";

		/// <summary>
		/// ToString(3) keeps major.minor.build, e.g. 1.4.2.
		/// </summary>
		public static string Version => typeof(Application).Assembly.GetName().Version!.ToString(3);

		public static NetworkMonitor NetworkMonitor { get; } = new();

		public static string LocalApplicationDataFolder
		{
			get
			{
				var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), PublicName);
				Directory.CreateDirectory(folder);
				return folder;
			}
		}

		public static string LogFilePath => Path.Combine(LocalApplicationDataFolder, "log.txt");
	}
}
