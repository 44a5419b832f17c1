/*
 * Drives the real program over HTTP through AppFactory's client. It checks the Application info
 * and state endpoints and the Settings endpoints, where a value set reads back as text per key and
 * as typed JSON in the full list. A value that can't be parsed fails with a server error, while an
 * unknown key is answered without error.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Rennonex.Tests;

public class ApplicationAndSettingsTests : IClassFixture<AppFactory>
{
	private readonly HttpClient _client;

	public ApplicationAndSettingsTests(AppFactory factory) => _client = factory.CreateClient();

	[Fact]
	public async Task InfoAndStateDescribeTheProgram()
	{
		var info = JObject.Parse(await _client.GetStringAsync("/Application/Info"));
		Assert.Equal(Application.PublicName, (string)info["name"]);
		Assert.NotNull(new Version((string)info["version"]));

		var state = JObject.Parse(await _client.GetStringAsync("/Application/State"));
		Assert.Equal(JTokenType.Boolean, state["online"]!.Type);
	}

	[Fact]
	public async Task SettingsAreSetAndReadBackByType()
	{
		var changes = new[] { (key: "OrderBy", value: "title"), (key: "Theme", value: "2"), (key: "EmbedSubtitles", value: "true") };
		// The earlier values are read before any change and written back in finally, even when an
		// assertion fails, because settings persist in the data folder that every test of this run
		// shares.
		var before = await Task.WhenAll(changes.Select(change => _client.GetStringAsync("/Settings/Get?key=" + change.key)));
		Task<string> Set(string key, string value) => _client.GetStringAsync($"/Settings/Set?key={key}&value={Uri.EscapeDataString(value)}");
		try
		{
			foreach (var (key, value) in changes)
				await Set(key, value);

			Assert.Equal("title", await _client.GetStringAsync("/Settings/Get?key=OrderBy"));
			Assert.Equal("2", await _client.GetStringAsync("/Settings/Get?key=Theme"));
			// The factory's program runs in this process, so a value set over HTTP is visible
			// through the static Configuration here.
			Assert.True(Configuration.GetValue<bool>("EmbedSubtitles"));
			var all = JObject.Parse(await _client.GetStringAsync("/Settings/Get"));
			// Set received the text "2", but the full list gives Theme back as a JSON number.
			Assert.Equal(2, (int)all["Theme"]);
		}
		finally
		{
			for (var i = 0; i < changes.Length; i++)
				await Set(changes[i].key, before[i]);
		}
	}

	[Fact]
	public async Task BadValuesAndUnknownKeysChangeNothing()
	{
		var before = await _client.GetStringAsync("/Settings/Get?key=MaxSimultaneousDownloads");

		var bad = await _client.GetAsync("/Settings/Set?key=MaxSimultaneousDownloads&value=many");
		Assert.Equal(HttpStatusCode.InternalServerError, bad.StatusCode);
		Assert.Equal(HttpStatusCode.InternalServerError, (await _client.GetAsync("/Settings/Set?key=DeleteToTrash&value=maybe")).StatusCode);
		Assert.Equal(before, await _client.GetStringAsync("/Settings/Get?key=MaxSimultaneousDownloads"));

		Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/Settings/Get?key=NoSuchKey")).StatusCode);
		// An unknown key gives No Content on Get, but Set with one still answers OK.
		Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/Settings/Set?key=NoSuchKey&value=1")).StatusCode);
	}

	[Fact]
	public async Task PartnersIsReachedByTheConventionalRoute()
		=> Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/Partners/Index?enable=true")).StatusCode);
}
