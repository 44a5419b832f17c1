/*
 * Checks problem reports and the viewing history through the program hosted by AppFactory. A
 * report is posted as JSON and then looked for among the ticket files in the folder named by
 * RENNONEX_TICKETS_DIR, or a fixed temp path otherwise. Each test gives its report a fresh GUID
 * subject, so files left by other runs don't match. History tests clear the history first and then
 * read it back through GetAll, which lists entries newest first.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using Rennonex.Crisp;
using Xunit;

namespace Rennonex.Tests;

public class SupportAndHistoryTests : IClassFixture<AppFactory>
{
	private static readonly string TicketsFolder = Environment.GetEnvironmentVariable("RENNONEX_TICKETS_DIR") ?? "/tmp/rennonex-tickets";

	private readonly HttpClient _client;

	public SupportAndHistoryTests(AppFactory factory) => _client = factory.CreateClient();

	/// <summary>
	/// Gives an empty sequence when the folder does not exist yet, so a refused report can be
	/// checked before any ticket was written.
	/// </summary>
	private static IEnumerable<JObject> Tickets()
		=> Directory.Exists(TicketsFolder) ? Directory.GetFiles(TicketsFolder, "*.json").Select(f => JObject.Parse(File.ReadAllText(f))) : [];

	private Task<HttpResponseMessage> Report(string email, string subject)
		=> _client.PostAsJsonAsync("/Application/SendProblemReport", new { name = "Ann", email, subject, text = "The download stopped" });

	[Fact]
	public async Task ProblemReportReachesTheServiceWithTheLog()
	{
		var marker = Guid.NewGuid().ToString();
		// Writes the GUID into the program's log, so the attached log must contain it; the
		// attachment holds UTF-8 text encoded as base64.
		Log.Info(marker);

		Assert.Equal(HttpStatusCode.NoContent, (await Report("ann@example.com", marker)).StatusCode);

		var ticket = Tickets().Single(t => (string)t["subject"] == marker);
		Assert.Equal("ann@example.com", (string)ticket["email"]);
		var log = ticket["attachments"]!.Single();
		Assert.StartsWith("log-", (string)log["fileName"]);
		Assert.Contains(marker, Encoding.UTF8.GetString(Convert.FromBase64String((string)log["content"])));
	}

	[Fact]
	public async Task ProblemReportWithoutEmailIsRefusedAndNotSent()
	{
		var subject = Guid.NewGuid().ToString();

		var response = await Report("", subject);

		Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
		// The refusal body is a JSON array of error messages, here holding just one.
		Assert.Equal(["Email is required"], JArray.Parse(AppFactory.Decode(await response.Content.ReadAsStringAsync())).Values<string>());
		Assert.DoesNotContain(Tickets(), t => (string)t["subject"] == subject);
	}

	[Fact]
	public void ValidateNamesEveryMissingOrMalformedField()
	{
		// A name of only a space counts as missing, the localhost address is not accepted, and
		// subject and text are unset. Errors follow the order name, email, subject, message.
		Assert.False(new SupportTicket { Name = " ", From = "ann@localhost" }.Validate(out var errors));
		Assert.Equal(["Name is required", "Email is not a valid address", "Subject is required", "Message is required"], errors);
	}

	private async Task Insert(string id, int type, JToken sourceUrl)
	{
		// The duration is given as 75 seconds; GetAll reports it back as 00:01:15.
		var entry = new JObject { { "id", id }, { "title", "Title " + id }, { "sourceUrl", sourceUrl }, { "duration", 75 }, { "thumbnails", new JArray() }, { "isLive", false }, { "type", type } };
		var response = await _client.PostAsync("/History/Insert", new StringContent(entry.ToString(), Encoding.UTF8, "application/json"));
		response.EnsureSuccessStatusCode();
	}

	private async Task<JArray> GetAll() => JArray.Parse(AppFactory.Decode(await _client.GetStringAsync("/History/GetAll")));

	[Fact]
	public async Task HistoryListsVideosPlaylistsAndExternalLinksUntilCleared()
	{
		await _client.DeleteAsync("/History/Clear");
		await Insert("video1", 0, new JObject { { "url", "https://www.youtube.com/watch?v=video1" } });
		await Insert("list1", 1, new JObject { { "url", "https://www.youtube.com/playlist?list=list1" } });
		// Type 3 takes sourceUrl as a plain string, while types 0 and 1 pass an object with a url;
		// GetAll returns a plain string in both cases.
		await Insert("external1", 3, "https://www.youtube.com/watch?v=external1");

		var all = await GetAll();
		// The newest insertion comes first.
		Assert.Equal(["external1", "list1", "video1"], all.Select(e => (string)e["id"]));
		Assert.Equal("https://www.youtube.com/playlist?list=list1", (string)all[1]["sourceUrl"]);
		Assert.Equal("00:01:15", (string)all[2]["duration"]);
		// The History/Get page must contain the title of every entry.
		var page = await _client.GetStringAsync("/History/Get");
		Assert.All(all, e => Assert.Contains((string)e["title"], page));

		(await _client.DeleteAsync("/History/Clear")).EnsureSuccessStatusCode();
		Assert.Empty(await GetAll());
	}

	[Fact]
	public async Task GetAllGivesTheTwentyNewest()
	{
		await _client.DeleteAsync("/History/Clear");
		// Inserts 22 entries; GetAll keeps only the 20 newest, e21 down to e2, so e0 and e1 are
		// left out.
		for (var i = 0; i < 22; i++)
			await Insert("e" + i, 3, "https://www.youtube.com/watch?v=e" + i);

		Assert.Equal(Enumerable.Range(2, 20).Reverse().Select(i => "e" + i), (await GetAll()).Select(e => (string)e["id"]));
	}
}
