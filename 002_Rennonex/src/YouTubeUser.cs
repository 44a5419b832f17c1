using Newtonsoft.Json.Linq;

namespace Rennonex
{
	public class YouTubeUser
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string ProfileUrl { get; set; }
		public Thumbnail Thumbnail { get; set; }
		public static YouTubeUser FromYtdlpJson(JToken json) => throw new NotImplementedException();
	}
}
