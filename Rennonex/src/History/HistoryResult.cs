/*
 * Plain data for one history entry, serialised by HistoryManager; counts and duration are kept as
 * strings, and SaveHistory stamps RecordedAt.
 */
using Backend.History.Enums;
using Rennonex;

namespace Backend.History
{
	public class HistoryResult
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string SourceUrl { get; set; }
		public string Duration { get; set; }
		public List<Thumbnail> Thumbnails { get; set; }
		public string Owner { get; set; }
		public string ViewCount { get; set; }
		public bool IsLive { get; set; }
		public HistoryType MediaType { get; set; }
		public string NumberOfVideos { get; set; }
		public DateTime RecordedAt { get; set; }
	}
}
