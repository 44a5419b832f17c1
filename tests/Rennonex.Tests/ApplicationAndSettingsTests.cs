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
		var keys = new[] { "OrderBy", "Theme", "EmbedSubtitles" };
		var before = new List<string>();
		foreach (var key in keys)
			before.Add(await _client.GetStringAsync("/Settings/Get?key=" + key));
		try
		{
			await _client.GetStringAsync("/Settings/Set?key=OrderBy&value=title");
			await _client.GetStringAsync("/Settings/Set?key=Theme&value=2");
			await _client.GetStringAsync("/Settings/Set?key=EmbedSubtitles&value=true");

			Assert.Equal("title", await _client.GetStringAsync("/Settings/Get?key=OrderBy"));
			Assert.Equal("2", await _client.GetStringAsync("/Settings/Get?key=Theme"));
			Assert.True(Configuration.GetValue<bool>("EmbedSubtitles"));
			var all = JObject.Parse(await _client.GetStringAsync("/Settings/Get"));
			Assert.Equal(2, (int)all["Theme"]);
		}
		finally
		{
			for (var i = 0; i < keys.Length; i++)
				await _client.GetStringAsync($"/Settings/Set?key={keys[i]}&value={Uri.EscapeDataString(before[i])}");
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
		Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/Settings/Set?key=NoSuchKey&value=1")).StatusCode);
	}

	[Fact]
	public async Task PartnersIsReachedByTheConventionalRoute()
		=> Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/Partners/Index?enable=true")).StatusCode);
}
