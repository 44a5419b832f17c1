namespace Rennonex
{
	public class YouTubeUrl
	{
		public string Url { get; set; }
		public string Id { get; set; }
		public string Playlist { get; set; }
		public string ChannelId { get; set; }
		public string ChannelHandle { get; set; }
		public bool HasVideo => throw new NotImplementedException();
		public bool HasPlaylist => throw new NotImplementedException();
		public bool IsChannel => throw new NotImplementedException();
		public bool IgnorePlaylist { get; set; }
		public static YouTubeUrl Parse(string url) => throw new NotImplementedException();
		public string GetVideoUrl() => throw new NotImplementedException();
		public string GetPlaylistUrl() => throw new NotImplementedException();
		public string GetChannelUrl() => throw new NotImplementedException();
	}
}
