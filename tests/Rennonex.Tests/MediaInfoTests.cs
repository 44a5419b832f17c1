/*
 * Queries the MediaInfo, Search and Cache endpoints of the program hosted by AppFactory and checks
 * the decoded JSON they return for sample videos, a playlist and a channel. Get requires a 200
 * reply and parses the decoded body, GetByUrl escapes a full link into the url parameter, and Ids
 * collects each item's id so lists compare as arrays. Several tests rely on the program's cache
 * being filled by earlier requests in the same test, and a 204 reply means nothing was found.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Rennonex.Tests;

/// <summary>The media information, search and cache jobs, against the site stand-in (stubs/sites).</summary>
public class MediaInfoTests : IClassFixture<AppFactory>
{
	private const string Site = "https://www.youtube.com";
	private const string Playlist = "PLrnxSamplePicks00000000000000001";
	private readonly HttpClient _client;

	public MediaInfoTests(AppFactory factory) => _client = factory.CreateClient();

	private async Task<JToken> Get(string path)
	{
		var response = await _client.GetAsync(path);
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		return JToken.Parse(AppFactory.Decode(await response.Content.ReadAsStringAsync()));
	}

	private Task<JToken> GetByUrl(string url) => Get("/MediaInfo/Get?url=" + Uri.EscapeDataString(url));

	private static string[] Ids(JToken list) => list.Select(item => (string)item["id"]).ToArray();

	[Fact]
	public async Task VideoLinkGivesTheVideoWithLinksSubtitlesAndOwner()
	{
		var video = await GetByUrl(Site + "/watch?v=rnxVideo001");

		// Comparing tuples checks three fields in one assertion and shows all of them on failure.
		Assert.Equal(("rnxVideo001", (int)MediaType.Video, "Test pattern tour"), ((string)video["id"], (int)video["mediaType"], (string)video["title"]));
		// At least one link has itag 18, there are exactly two subtitle tracks, and the owner
		// comes with the video.
		Assert.Contains(video["links"], link => (int)link["itag"] == 18);
		Assert.Equal(2, video["subtitles"].Count());
		Assert.NotEmpty(video["thumbnails"]);
		Assert.Equal("Sample Studio", (string)video["owner"]["name"]);
	}

	[Fact]
	public async Task PlaylistLinkGivesThePlaylistWithItsVideosInOrder()
	{
		var playlist = await GetByUrl(Site + "/playlist?list=" + Playlist);

		Assert.Equal((Playlist, (int)MediaType.Playlist), ((string)playlist["id"], (int)playlist["mediaType"]));
		// The items come back in playlist order.
		Assert.Equal(["rnxVideo001", "rnxVideo002", "rnxVideo003"], Ids(playlist["items"]));

		var twice = await GetByUrl(Site + "/playlist?list=PLrnxNightTwice000000000000000002");
		// This playlist lists the same video twice, and both entries are kept rather than merged.
		Assert.Equal(["rnxVideo004", "rnxVideo004", "rnxSlowVid01"], Ids(twice["items"]));
	}

	[Fact]
	public async Task ChannelLinkGivesTheChannelWithItsVideos()
	{
		var channel = await GetByUrl(Site + "/@nightsky");

		// A channel's id is its handle, including the @.
		Assert.Equal(("@nightsky", (int)MediaType.Channel, "Night Sky Watch"), ((string)channel["id"], (int)channel["mediaType"], (string)channel["title"]));
		Assert.Contains("rnxVideo004", Ids(channel["videos"]));
	}

	[Fact]
	public async Task IgnorePlaylistGivesTheVideoAlone()
	{
		// With ignorePlaylist, a watch link that carries a list parameter gives the video, not the
		// playlist.
		var video = await Get("/MediaInfo/Get?ignorePlaylist=true&url=" + Uri.EscapeDataString(Site + "/watch?v=rnxVideo002&list=" + Playlist));

		Assert.Equal(("rnxVideo002", (int)MediaType.Video), ((string)video["id"], (int)video["mediaType"]));
	}

	[Fact]
	public async Task CachedMediaIsFoundByIdWithItsNeighbours()
	{
		// Fetching three videos in this order fills the cache. Looking up the middle one by id
		// gives rnxVideo003 as previous and rnxVideo001 as next.
		foreach (var id in new[] { "rnxVideo003", "rnxVideo004", "rnxVideo001" })
			await GetByUrl(Site + "/watch?v=" + id);

		var cached = await Get("/MediaInfo/Get?id=rnxVideo004");
		Assert.Equal(("rnxVideo004", "rnxVideo003", "rnxVideo001"), ((string)cached["id"], (string)cached["previous"], (string)cached["next"]));
		// An id that was never fetched answers 204.
		Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/MediaInfo/Get?id=rnxNoSuch01")).StatusCode);
	}

	[Fact]
	public async Task CurrentIsTheLatestMediaInformation()
	{
		// The short link form is also accepted, and Current then returns that video.
		await GetByUrl("https://youtu.be/rnxVideo003");

		Assert.Equal("rnxVideo003", (string)(await Get("/MediaInfo/Current"))["id"]);
	}

	[Fact]
	public async Task UnknownVideoAnswersTheError()
	{
		var response = await _client.GetAsync("/MediaInfo/Get?url=" + Uri.EscapeDataString(Site + "/watch?v=rnxNoSuch01"));

		Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
		var error = JObject.Parse(AppFactory.Decode(await response.Content.ReadAsStringAsync()));
		// An unknown video gives 500, with the resource message under the lower-case "message"
		// key.
		Assert.Equal(Resources.Strings.UnableToObtainVideoInformation, (string)error["message"]);
	}

	[Fact]
	public async Task IsYouTubeUrlTellsTheSiteLinksApart()
	{
		// A channel handle link on the site counts as a site link; a watch path on another host
		// does not.
		Assert.True((bool)JToken.Parse(await _client.GetStringAsync("/MediaInfo/IsYouTubeUrl?input=" + Uri.EscapeDataString(Site + "/@samplestudio"))));
		Assert.False((bool)JToken.Parse(await _client.GetStringAsync("/MediaInfo/IsYouTubeUrl?input=" + Uri.EscapeDataString("https://example.com/watch?v=rnxVideo001"))));
	}

	[Fact]
	public async Task SearchFindsEachTypeAndRepeatsFromCache()
	{
		// Types 0, 1 and 2 return a video, a playlist and a channel here. Repeating the channel
		// search from the cache gives the same result, and a query with no match answers 204.
		Assert.Equal(["rnxVideo003"], Ids(await Get("/Search/Get?query=colour+bars&type=0&fromCache=false")));
		Assert.Equal([Playlist], Ids(await Get("/Search/Get?query=sample&type=1&fromCache=false")));
		Assert.Equal(["@nightsky"], Ids(await Get("/Search/Get?query=night&type=2&fromCache=false")));
		Assert.Equal(["@nightsky"], Ids(await Get("/Search/Get?query=night&type=2&fromCache=true")));
		Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/Search/Get?query=nothing+like+this&type=0&fromCache=false")).StatusCode);
	}

	[Fact]
	public async Task TrendsAreTheMostViewedVideos()
	{
		var trends = Ids(await Get("/Search/Trends?type=0"));

		// The most viewed video comes first, and the live video is left out entirely.
		Assert.Equal("rnxVideo002", trends[0]);
		Assert.DoesNotContain("rnxLive0001", trends);
	}

	[Fact]
	public async Task AutoCompleteSearchGivesTheSuggestions()
	{
		// The reply is a JSON string that holds an array, and the suggestions are in its second
		// element.
		var suggestions = JArray.Parse((string)await Get("/Search/AutoCompleteSearch?inputText=night"));

		Assert.Contains("night sky timelapse", suggestions[1].Values<string>());
	}

	[Fact]
	public async Task DeletedCacheNoLongerHasTheMedia()
	{
		await GetByUrl(Site + "/watch?v=rnxVideo004");

		// Deleting the cache removes media fetched earlier, so an id lookup then answers 204.
		Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync("/Cache/Delete")).StatusCode);
		Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/MediaInfo/Get?id=rnxVideo004")).StatusCode);
	}
}
