/*
 * Static file and folder helpers for free-space checks, deleting outright or into the
 * freedesktop.org trash layout, temporary and reserved file names, file-name cleaning and "name
 * (n)" numbering. DeleteFile and DeleteFolder both use MoveToTrash, which writes a .trashinfo
 * record before it moves the item into the trash's files folder. GetNameWithIndex strips any
 * existing " (n)" suffix through IndexPattern before it counts up from 1.
 */
using System.Text.RegularExpressions;

namespace Rennonex
{
	public static class FileSystem
	{
		/// <summary>
		/// Matches a trailing " (digits)": for "Clip (12)" the name group is "Clip" and the index
		/// group "12", while "Clip(12)", without the space, does not match.
		/// </summary>
		private static readonly Regex IndexPattern = new(@"^(?<name>.*) \((?<index>\d+)\)$");

		public static void AssertFreeSpace(long requiredBytes, string path)
		{
			var fullPath = Path.GetFullPath(path);
			// Picks the drive whose name is the longest ordinal prefix of the full path, so a path
			// under a mount point gets that mount rather than the root; when no drive matches it
			// uses the drive of the path's root.
			var drive = DriveInfo.GetDrives()
				.Where(d => fullPath.StartsWith(d.Name, StringComparison.Ordinal))
				.OrderByDescending(d => d.Name.Length)
				.FirstOrDefault() ?? new DriveInfo(Path.GetPathRoot(fullPath));
			// Free space exactly equal to requiredBytes passes; only strictly less throws.
			if (drive.AvailableFreeSpace < requiredBytes)
				throw new IOException($"Not enough free space on {drive.Name}: {requiredBytes} bytes are needed, {drive.AvailableFreeSpace} are free.");
		}

		public static void DeleteFile(string fileName, bool toTrash = false)
		{
			// A missing file returns without error, in either mode.
			if (!File.Exists(fileName))
				return;
			if (toTrash)
				MoveToTrash(fileName);
			else
				File.Delete(fileName);
		}

		public static void DeleteFolder(string folder, bool toTrash)
		{
			// A missing folder also returns without error; the non-trash delete is recursive.
			if (!Directory.Exists(folder))
				return;
			if (toTrash)
				MoveToTrash(folder);
			else
				Directory.Delete(folder, true);
		}

		public static void EnsureDirectory(string directory) => Directory.CreateDirectory(directory);

		public static bool FileOrDirectoryExists(string path) => File.Exists(path) || Directory.Exists(path);

		/// <summary>The first index from <paramref name="startIndex"/> for which "directory (index)" does not exist.</summary>
		public static int GetIndexForDirectory(string directory, int startIndex)
		{
			var index = startIndex;
			// For "Videos" with "Videos (1)" and "Videos (2)" present and startIndex 1, the loop
			// checks 1 and 2 and returns 3; only directories count, not files with that name.
			while (Directory.Exists($"{directory} ({index})"))
				index++;
			return index;
		}

		/// <summary>"name (n)" with the first n from 1 that none of <paramref name="existingNames"/> holds.</summary>
		public static string GetNameWithIndex(string name, List<string> existingNames)
		{
			// Trace: name "Clip (2)" with existing ["Clip (1)", "Clip (2)"] gives base "Clip",
			// skips 1 and 2 and returns "Clip (3)"; the list lookup is exact and case-sensitive.
			var baseName = GetNameWithoutIndex(name);
			var index = 1;
			while (existingNames.Contains($"{baseName} ({index})"))
				index++;
			return $"{baseName} ({index})";
		}

		public static string GetNameWithoutIndex(string name)
		{
			// Null is matched as an empty string, which fails, so null is returned unchanged.
			var match = IndexPattern.Match(name ?? string.Empty);
			return match.Success ? match.Groups["name"].Value : name;
		}

		public static string GetTempFileName(string extension, string folder = null)
		{
			// A null or empty folder means a subfolder named after Application.PublicName in the
			// system temp path, created if absent.
			folder = string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), Application.PublicName) : folder;
			Directory.CreateDirectory(folder);
			// The N format gives 32 hex digits without hyphens; the file itself is not created.
			return Path.Combine(folder, $"{Guid.NewGuid():N}.{extension}");
		}

		/// <summary>
		/// A folder that does not exist counts as empty.
		/// </summary>
		public static bool IsFolderEmpty(string folder) => !Directory.Exists(folder) || !Directory.EnumerateFileSystemEntries(folder).Any();

		/// <summary>
		/// Besides this platform's invalid file-name characters, it drops the listed characters
		/// that Windows reserves, whatever the current platform's own set holds.
		/// </summary>
		public static string RemoveInvalidFileNameCharacters(string fileName)
			=> string.Concat(fileName.Where(c => !Path.GetInvalidFileNameChars().Contains(c) && c != '\\' && c != ':' && c != '*' && c != '?' && c != '"' && c != '<' && c != '>' && c != '|'));

		/// <summary>Creates the file empty, so that no other download takes its name.</summary>
		public static void ReserveFile(string fileName)
		{
			// Dispose closes the handle at once and leaves a zero-byte file; an existing file is
			// left untouched.
			if (!File.Exists(fileName))
				File.Create(fileName).Dispose();
		}

		/// <summary>Moves a file or folder to the desktop's trash (freedesktop.org layout).</summary>
		private static void MoveToTrash(string path)
		{
			var trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash");
			Directory.CreateDirectory(Path.Combine(trash, "files"));
			Directory.CreateDirectory(Path.Combine(trash, "info"));
			// Trimming a trailing separator makes a folder path such as "/a/b/" give "b" rather
			// than an empty name.
			var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
			var target = name;
			// On a clash the name gets ".1", ".2" and so on, so a taken "clip.mp4" becomes
			// "clip.mp4.1"; the info file uses the same target name.
			for (var index = 1; FileOrDirectoryExists(Path.Combine(trash, "files", target)); index++)
				target = $"{name}.{index}";
			// The record is written before the move and holds the absolute original path,
			// percent-encoded with its slashes kept, plus the local deletion time.
			File.WriteAllText(Path.Combine(trash, "info", target + ".trashinfo"),
				$"[Trash Info]\nPath={Uri.EscapeDataString(Path.GetFullPath(path)).Replace("%2F", "/")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
			// Directory.Move moves files as well as folders, so one call serves both DeleteFile
			// and DeleteFolder.
			Directory.Move(path, Path.Combine(trash, "files", target));
		}
	}
}
