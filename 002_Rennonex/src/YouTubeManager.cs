using Rennonex.Search;

namespace Rennonex
{
	public static class YouTubeManager
	{
		public static MediaCache Cache { get; } = new();
		public static void ReceiveMediaInfo(Action<MediaInfo, Exception> callback) => throw new NotImplementedException();
		public static void ReceiveMediaInfo(YouTubeUrl url, Action<MediaInfo, Exception> callback) => throw new NotImplementedException();
		public static void ReceiveMediaInfo(string mediaId, MediaType mediaType, Action<MediaInfo, Exception> callback) => throw new NotImplementedException();
		public static List<object> Search(string query, SearchType type, bool fromCache) => throw new NotImplementedException();
	}
}
