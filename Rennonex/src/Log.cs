/*
 * Appends timestamped lines, each tagged with a level, to the file at Application.LogFilePath.
 * Every write reopens the file under a process-wide lock and closes it again, and an exception's
 * full text follows its message. Only IOExceptions are swallowed, so a locked or unavailable log
 * file does not fail the caller.
 */
namespace Rennonex
{
	/// <summary>Writes Application.LogFilePath; the file stays readable while it is written.</summary>
	public static class Log
	{
		private static readonly object SyncRoot = new();

		public static void Trace(string message) => Write("TRACE", message, null);

		public static void Debug(string message) => Write("DEBUG", message, null);

		public static void Info(string message, Exception exception = null) => Write("INFO", message, exception);

		public static void Warning(string message, Exception exception = null) => Write("WARN", message, exception);

		public static void Error(string message, Exception exception = null) => Write("ERROR", message, exception);

		public static void Fatal(string message, Exception exception = null) => Write("FATAL", message, exception);

		private static void Write(string level, string message, Exception exception)
		{
			// The whole entry is built before the lock is taken; the timestamp is local time with
			// milliseconds.
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{(exception == null ? "" : Environment.NewLine + exception)}{Environment.NewLine}";
			try
			{
				lock (SyncRoot)
				{
					// Sharing ReadWrite and Delete lets other processes read, write or remove the
					// file while it is open, and Append puts each write at the end.
					using var stream = new FileStream(Application.LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
					using var writer = new StreamWriter(stream);
					writer.Write(line);
				}
			}
			catch (IOException)
			{
			}
		}
	}
}
