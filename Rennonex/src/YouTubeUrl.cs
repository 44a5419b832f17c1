using System.Text.RegularExpressions;
using System.Web;

namespace Rennonex
{
	/// <summary>
	/// A link of the video site: a video (watch, youtu.be, shorts, live, embed), a playlist, a video in a
	/// playlist, or a channel (/channel/UC…, /@handle, /c/name, /user/name).
	/// </summary>
	public class YouTubeUrl
	{
		private const string Site = "https://www.youtube.com/";
		private static readonly Regex LinkRegex = new(@"^(?<scheme>https?://)?(?:(?:www|m|music)\.)?(?<host>youtube\.com|youtu\.be)(?:/(?<path>[^?#]*))?(?:\?(?<query>[^#]*))?(?:#.*)?$", RegexOptions.IgnoreCase);
		private static readonly Regex IdRegex = new(@"^[\w-]+$");
		private static readonly Regex ChannelIdRegex = new(@"^UC[\w-]{22}$");
		private static readonly Regex NameRegex = new(@"^[\w.-]+$");

		public string Url { get; set; }
		public string Id { get; set; }
		public string Playlist { get; set; }
		public string ChannelId { get; set; }
		/// <summary>The channel's path on the site: "@handle", or "c/name" and "user/name" for the older links.</summary>
		public string ChannelHandle { get; set; }
		public bool HasVideo => Id.NotNullOrEmpty();
		public bool HasPlaylist => Playlist.NotNullOrEmpty();
		public bool IsChannel => ChannelId.NotNullOrEmpty() || ChannelHandle.NotNullOrEmpty();
		public bool IgnorePlaylist { get; set; }

		/// <summary>The link read from <paramref name="url"/>, or null when it is no link of the site to a video, playlist or channel.</summary>
		public static YouTubeUrl Parse(string url)
		{
			var match = LinkRegex.Match(url?.Trim() ?? string.Empty);
			if (!match.Success)
				return null;

			var path = match.Groups["path"].Value.Trim('/').Split('/');
			var query = HttpUtility.ParseQueryString(match.Groups["query"].Value);
			var result = new YouTubeUrl { Url = (match.Groups["scheme"].Success ? "" : "https://") + url.Trim() };
			string video = null;

			if (match.Groups["host"].Value.Equals("youtu.be", StringComparison.OrdinalIgnoreCase))
				video = path[0];
			else if (path[0] == "watch")
				video = query["v"];
			else if (path.Length > 1 && path[0] is "shorts" or "live" or "embed" or "v")
				video = path[1];
			else if (path.Length > 1 && path[0] == "channel" && ChannelIdRegex.IsMatch(path[1]))
				result.ChannelId = path[1];
			else if (path[0].StartsWith('@') && NameRegex.IsMatch(path[0][1..]))
				result.ChannelHandle = path[0];
			else if (path.Length > 1 && path[0] is "c" or "user" && NameRegex.IsMatch(path[1]))
				result.ChannelHandle = path[0] + "/" + path[1];

			if (video != null && IdRegex.IsMatch(video))
				result.Id = video;
			if (!result.IsChannel && query["list"] is { } list && IdRegex.IsMatch(list))
				result.Playlist = list;

			return result.HasVideo || result.HasPlaylist || result.IsChannel ? result : null;
		}

		public string GetVideoUrl() => Site + "watch?v=" + Id;

		public string GetPlaylistUrl() => Site + "playlist?list=" + Playlist;

		/// <summary>The channel's Videos tab.</summary>
		public string GetChannelUrl() => Site + (ChannelHandle ?? "channel/" + ChannelId) + "/videos";

		public override string ToString() => Url;
	}
}
