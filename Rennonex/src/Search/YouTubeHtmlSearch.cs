/*
 * Fetches one page over HTTP, cuts the ytInitialData JSON out of its script and collects every
 * renderer object of the requested kind anywhere in that tree. A mapper for each kind turns a
 * renderer into video, playlist or channel information, sharing helpers for text runs, bylines and
 * thumbnails. Optional fields that are missing give null or zero.
 */
using Newtonsoft.Json.Linq;

namespace Rennonex.Search
{
	/// <summary>
	/// Reads the site's search-results and trending pages: the video, playlist or channel items of their
	/// ytInitialData, in page order.
	/// </summary>
	public class YouTubeHtmlSearch
	{
		private const string Site = "https://www.youtube.com";
		/// <summary>
		/// {0} is the escaped query and {1} the type filter.
		/// </summary>
		private const string SearchUrl = Site + "/results?search_query={0}&sp={1}";
		private const string TrendsUrl = Site + "/feed/trending";

		/// <summary>True while FetchTrends runs.</summary>
		public static bool IsFetchingTrends { get; set; }

		public List<MediaInfo> Search(string query, SearchType type)
		{
			// The site's own "type" filters of the results page.
			string filter = type switch
			{
				SearchType.Playlist => "EgIQAw%3D%3D",
				SearchType.Channel => "EgIQAg%3D%3D",
				_ => "EgIQAQ%3D%3D"
			};
			return Read(string.Format(SearchUrl, Uri.EscapeDataString(query), filter), type);
		}

		public List<MediaInfo> FetchTrends(SearchType type)
		{
			// Static, so every instance shares it; finally clears it even when the fetch throws.
			IsFetchingTrends = true;
			try
			{
				return Read(TrendsUrl, type);
			}
			finally
			{
				IsFetchingTrends = false;
			}
		}

		private static List<MediaInfo> Read(string url, SearchType type)
		{
			string page = HttpClientEx.GetString(url);
			// JustAfter stops before the first "};" after the marker and drops it, so "}" is put
			// back to close the object; without the marker the text is just "}", which fails to
			// parse.
			var data = JObject.Parse(page.JustAfter("var ytInitialData = ", "};") + "}");
			string renderer = type switch
			{
				SearchType.Playlist => "playlistRenderer",
				SearchType.Channel => "channelRenderer",
				_ => "videoRenderer"
			};
			// Descendants walks the whole tree in document order, so renderers nested in any
			// section are found; DistinctBy keeps the first item of each id.
			return data.Descendants().OfType<JProperty>()
				.Where(property => property.Name == renderer)
				.Select(property => type switch
				{
					SearchType.Playlist => ToPlaylist(property.Value),
					SearchType.Channel => ToChannel(property.Value),
					_ => ToVideo(property.Value)
				})
				.DistinctBy(info => info.Id)
				.ToList();
		}

		private static MediaInfo ToVideo(JToken item)
		{
			string id = item["videoId"].Value<string>();
			var video = new VideoInfo
			{
				Id = id,
				Title = Text(item["title"]),
				Description = Text(item["descriptionSnippet"]),
				SourceUrl = YouTubeUrl.Parse(Site + "/watch?v=" + id),
				Duration = Text(item["lengthText"])?.Split(':').Aggregate(0, (seconds, part) => seconds * 60 + part.ToInt32()) ?? 0,
				ViewCount = long.TryParse(new string((Text(item["viewCountText"]) ?? "").Where(char.IsDigit).ToArray()), out long views) ? views : 0,
				IsLive = item["badges"]?.Any(badge => badge.SelectToken("metadataBadgeRenderer.style")?.Value<string>() == "BADGE_STYLE_TYPE_LIVE_NOW") == true,
				Owner = ToOwner(item["longBylineText"] ?? item["ownerText"], item.SelectToken("channelThumbnailSupportedRenderers..thumbnails[0]"))
			};
			AddThumbnails(video, item.SelectToken("thumbnail.thumbnails"));
			return video;
		}

		private static MediaInfo ToPlaylist(JToken item)
		{
			string id = item["playlistId"].Value<string>();
			var playlist = new PlaylistInfo
			{
				Id = id,
				Title = Text(item["title"]),
				SourceUrl = YouTubeUrl.Parse(Site + "/playlist?list=" + id),
				Owner = ToOwner(item["shortBylineText"] ?? item["longBylineText"], null)
			};
			// ChannelTitle copies the owner's name, or is null without a byline.
			playlist.ChannelTitle = playlist.Owner?.Name;
			AddThumbnails(playlist, item.SelectToken("thumbnails[0].thumbnails"));
			return playlist;
		}

		private static MediaInfo ToChannel(JToken item)
		{
			// Prefers the channel's canonical path and falls back to /channel/ plus its channelId.
			string path = item.SelectToken("navigationEndpoint.browseEndpoint.canonicalBaseUrl")?.Value<string>() ?? "/channel/" + item["channelId"].Value<string>();
			var url = YouTubeUrl.Parse(Site + path);
			var channel = new ChannelInfo
			{
				Id = url.ChannelHandle ?? url.ChannelId,
				Description = Text(item["descriptionSnippet"]),
				Subscribers = Text(item["subscriberCountText"])?.JustBefore(" "),
				SourceUrl = url
			};
			// Thumbnails go in before Owner is built, since the owner's picture is the last of
			// them, or null when there are none.
			AddThumbnails(channel, item.SelectToken("thumbnail.thumbnails"));
			channel.Owner = new YouTubeUser { Id = channel.Id, Name = Text(item["title"]), ProfileUrl = url.GetChannelUrl(), Thumbnail = channel.Thumbnails.LastOrDefault() };
			return channel;
		}

		/// <summary>The channel of a byline ({"runs":[{"text", "navigationEndpoint":{"browseEndpoint":{"browseId"}}}]}).</summary>
		private static YouTubeUser ToOwner(JToken byline, JToken avatar)
		{
			// Only the first run is used, for both the name and the channel id.
			var run = byline?["runs"]?.FirstOrDefault();
			if (run == null)
				return null;

			string id = run.SelectToken("navigationEndpoint.browseEndpoint.browseId")?.Value<string>();
			return new YouTubeUser { Id = id, Name = run["text"]?.Value<string>(), ProfileUrl = Site + "/channel/" + id, Thumbnail = ToThumbnail(avatar) };
		}

		private static void AddThumbnails(MediaInfo info, JToken thumbnails)
		{
			// A missing token adds nothing.
			foreach (var thumbnail in thumbnails ?? new JArray())
				info.Thumbnails.Add(ToThumbnail(thumbnail));
		}

		private static Thumbnail ToThumbnail(JToken thumbnail)
		{
			if (thumbnail == null)
				return null;

			// Channel pictures come without a scheme ("//yt3.ggpht.com/…").
			string url = thumbnail["url"].Value<string>();
			// Width and height are 0 when absent.
			return new Thumbnail(url.StartsWith("//") ? "https:" + url : url, thumbnail["width"]?.Value<int>() ?? 0, thumbnail["height"]?.Value<int>() ?? 0);
		}

		/// <summary>The text of {"simpleText"} or {"runs":[{"text"}…]}, or null.</summary>
		private static string Text(JToken text)
			=> text == null ? null : text["simpleText"]?.Value<string>() ?? string.Concat(text["runs"]?.Select(run => run["text"]?.Value<string>()) ?? []);
	}
}
