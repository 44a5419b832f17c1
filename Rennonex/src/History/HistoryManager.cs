/*
 * Keeps the history as one indented JSON array of HistoryResult in history.json. SaveHistory reads
 * the whole list, appends one entry and rewrites the file. Every access takes SyncRoot, so within
 * this process a read never overlaps a write.
 */
using Newtonsoft.Json;
using Rennonex;

namespace Backend.History
{
	/// <summary>The browsing history, kept as JSON in Application.LocalApplicationDataFolder.</summary>
	public static class HistoryManager
	{
		private static readonly object SyncRoot = new();

		private static string HistoryFile => Path.Combine(Application.LocalApplicationDataFolder, "history.json");

		public static List<HistoryResult> GetHistory()
		{
			// A missing file reads as an empty list.
			lock (SyncRoot)
				return File.Exists(HistoryFile) ? JsonConvert.DeserializeObject<List<HistoryResult>>(File.ReadAllText(HistoryFile)) : new List<HistoryResult>();
		}

		public static void SaveHistory(HistoryResult result)
		{
			lock (SyncRoot)
			{
				// The lock is re-entrant, so calling GetHistory while it is held does not
				// deadlock.
				var history = GetHistory();
				// Sets the time on the caller's own object before it is stored.
				result.RecordedAt = DateTime.Now;
				history.Add(result);
				File.WriteAllText(HistoryFile, JsonConvert.SerializeObject(history, Formatting.Indented));
			}
		}

		public static void ClearHistory()
		{
			lock (SyncRoot)
				File.Delete(HistoryFile);
		}
	}
}
