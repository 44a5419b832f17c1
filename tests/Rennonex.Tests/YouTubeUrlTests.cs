/*
 * Checks that YouTubeUrl.Parse reads video, playlist and channel links from several hosts and path
 * forms, keeps the trimmed input as its string form, and builds standard video, playlist and
 * channel URLs, while returning null for other hosts, empty parameters, search pages and plain
 * text. A last test checks how MediaCache orders entries and looks them up by id.
 */
using Rennonex.Search;
using Xunit;

namespace Rennonex.Tests;

public class YouTubeUrlTests
{
	[Theory]
	[InlineData("https://www.youtube.com/watch?v=rnxVideo001", "rnxVideo001", null, null)]
	[InlineData(" youtube.com/watch?feature=share&v=rnxVideo001&t=3 ", "rnxVideo001", null, null)]
	[InlineData("https://youtu.be/rnxVideo001?si=abc", "rnxVideo001", null, null)]
	[InlineData("https://m.youtube.com/shorts/rnxVideo001", "rnxVideo001", null, null)]
	[InlineData("https://www.youtube.com/live/rnxLive0001?feature=share", "rnxLive0001", null, null)]
	[InlineData("https://www.youtube.com/embed/rnxVideo001", "rnxVideo001", null, null)]
	[InlineData("https://www.youtube.com/watch?v=rnxVideo002&list=PLrnxSamplePicks00000000000000001&index=2", "rnxVideo002", "PLrnxSamplePicks00000000000000001", null)]
	[InlineData("https://www.youtube.com/playlist?list=RDrnxVideo001", null, "RDrnxVideo001", null)]
	[InlineData("https://www.youtube.com/channel/UCrnxSampleStudio0000001/featured", null, null, "https://www.youtube.com/channel/UCrnxSampleStudio0000001/videos")]
	[InlineData("https://www.youtube.com/@samplestudio", null, null, "https://www.youtube.com/@samplestudio/videos")]
	[InlineData("https://www.youtube.com/c/SampleStudio/videos", null, null, "https://www.youtube.com/c/SampleStudio/videos")]
	public void ParseReadsEachKindOfLink(string link, string id, string playlist, string channelUrl)
	{
		var url = YouTubeUrl.Parse(link);

		// Comparing tuples checks all three fields in one assertion; a non-null expected channel
		// URL marks the rows that must parse as channels.
		Assert.Equal((id, playlist, channelUrl != null), (url.Id, url.Playlist, url.IsChannel));
		Assert.Equal(link.Trim().StartsWith("http") ? link.Trim() : "https://" + link.Trim(), url.ToString());
		if (id != null)
			Assert.Equal("https://www.youtube.com/watch?v=" + id, url.GetVideoUrl());
		if (playlist != null)
			Assert.Equal("https://www.youtube.com/playlist?list=" + playlist, url.GetPlaylistUrl());
		if (channelUrl != null)
			Assert.Equal(channelUrl, url.GetChannelUrl());
	}

	[Theory]
	[InlineData("https://example.com/watch?v=rnxVideo001")]
	[InlineData("https://www.youtube.com.example.org/watch?v=rnxVideo001")]
	[InlineData("https://www.youtube.com/watch?v=&list=")]
	[InlineData("https://www.youtube.com/results?search_query=night+sky")]
	[InlineData("https://www.youtube.com/")]
	[InlineData("night sky")]
	[InlineData(null)]
	public void ParseGivesNullForWhatIsNoLinkToMedia(string input)
		=> Assert.Null(YouTubeUrl.Parse(input));

	[Fact]
	public void CacheKeepsTheOrderOfReceiptAndMovesARepeatLast()
	{
		var cache = new MediaCache();
		foreach (var id in new[] { "a", "b", "c", "a" })
			cache.Add(new VideoInfo { Id = id });

		// Adding a, b, c, a leaves three entries, with the repeated "a" moved to the end: b, c, a.
		Assert.Equal(["b", "c", "a"], Enumerable.Range(0, cache.GetLength()).Select(i => cache[i].MediaInfo.Id));
		Assert.Equal(2, cache.GetIndex(cache["a"]));
		// An id that was never added gives index -1.
		Assert.Equal(-1, cache.GetIndex(cache["z"]));
	}
}
