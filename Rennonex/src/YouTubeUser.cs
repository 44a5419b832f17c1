using Newtonsoft.Json.Linq;

namespace Rennonex
{
	public class YouTubeUser
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string ProfileUrl { get; set; }
		public Thumbnail Thumbnail { get; set; }

		/// <summary>The channel named in yt-dlp's JSON of a video, playlist or channel.</summary>
		public static YouTubeUser FromYtdlpJson(JToken json) => new()
		{
			Id = json["channel_id"]?.Value<string>(),
			Name = json["channel"]?.Value<string>() ?? json["uploader"]?.Value<string>(),
			ProfileUrl = json["channel_url"]?.Value<string>() ?? json["uploader_url"]?.Value<string>()
		};
	}
}
