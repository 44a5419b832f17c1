using Rennonex.Providers;
using Rennonex.Search;

namespace Rennonex
{
	/// <summary>
	/// Looks media information up through YouTubeDownloadProvider, keeps what it received in Cache, and
	/// searches the site.
	/// </summary>
	public static class YouTubeManager
	{
		private static Task<(MediaInfo Info, Exception Error)> _current;

		public static MediaCache Cache { get; } = new();

		/// <summary>Calls back with the result of the latest lookup once it has ended, or with (null, null) before any.</summary>
		public static void ReceiveMediaInfo(Action<MediaInfo, Exception> callback)
		{
			var current = _current;
			if (current == null)
				callback(null, null);
			else
				current.ContinueWith(lookup => callback(lookup.Result.Info, lookup.Result.Error));
		}

		/// <summary>Looks the link up; the information is in Cache before the callback.</summary>
		public static void ReceiveMediaInfo(YouTubeUrl url, Action<MediaInfo, Exception> callback)
		{
			var lookup = new TaskCompletionSource<(MediaInfo, Exception)>();
			_current = lookup.Task;
			var provider = new YouTubeDownloadProvider();
			provider.RunWorkerCompleted += (_, args) =>
			{
				var info = args.Error == null && !args.Cancelled ? (MediaInfo)args.Result : null;
				if (info != null)
					Cache.Add(info);
				lookup.SetResult((info, args.Error));
				callback(info, args.Error);
			};
			provider.ReceiveMediaInfo(url);
		}

		/// <summary>The cached information of this id and type, else a lookup of the site's link for them.</summary>
		public static void ReceiveMediaInfo(string mediaId, MediaType mediaType, Action<MediaInfo, Exception> callback)
		{
			var item = Cache[mediaId];
			if (item != null && item.MediaInfo.MediaType == mediaType)
			{
				callback(item.MediaInfo, null);
				return;
			}

			string url = mediaType switch
			{
				MediaType.Playlist => "https://www.youtube.com/playlist?list=" + mediaId,
				MediaType.Channel => "https://www.youtube.com/" + (mediaId.StartsWith("UC") ? "channel/" + mediaId : mediaId),
				_ => "https://www.youtube.com/watch?v=" + mediaId
			};
			ReceiveMediaInfo(YouTubeUrl.Parse(url), callback);
		}

		/// <summary>The site's results for the query; with fromCache, the last results of the same search when there are any.</summary>
		public static List<MediaInfo> Search(string query, SearchType type, bool fromCache)
		{
			string key = type + ":" + query;
			if (fromCache && Cache.GetSearch(key) is { } cached)
				return cached;

			var results = new YouTubeHtmlSearch().Search(query, type);
			Cache.SetSearch(key, results);
			return results;
		}
	}
}
