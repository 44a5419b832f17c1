/*
 * Calls the License endpoints of the program hosted by AppFactory and checks the message each
 * refusal carries, comparing it with the same resource strings and exception message the program
 * uses. Refused requires status 500 and returns the body as it stands, while Status decodes and
 * parses the status reply. The quota test changes the static VideosDailyQuota by reflection, along
 * with the stored VideosDownloaded counter, and puts both back in finally because they are
 * process-wide state.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Rennonex.Resources;
using Xunit;

namespace Rennonex.Tests;

/// <summary>The License jobs through the real program; the licence server stand-in refuses every request.</summary>
public class LicenseTests : IClassFixture<AppFactory>
{
	private readonly HttpClient _client;

	public LicenseTests(AppFactory factory) => _client = factory.CreateClient();

	/// <summary>What a licence server call answers when the server refuses its health check.</summary>
	private static readonly string Unavailable = new ServiceUnavailableException(HttpStatusCode.ServiceUnavailable).Message;

	private async Task<JObject> Status() => JObject.Parse(AppFactory.Decode(await _client.GetStringAsync("/License/Status")));

	/// <summary>
	/// Returns the body without decoding, and the tests compare it directly with a message string.
	/// </summary>
	private async Task<string> Refused(string url)
	{
		var response = await _client.GetAsync(url);
		Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
		return await response.Content.ReadAsStringAsync();
	}

	[Fact]
	public async Task StatusShowsAnUnlicensedUser()
	{
		var status = await Status();
		Assert.False((bool)status["isGenuine"]);
		Assert.False((bool)status["plus"]);
		// An unlicensed status still reports the current engine type but has no key and no
		// licensee.
		Assert.Equal((int)LicenseEngineType.Current, (int)status["licenseEngine"]);
		Assert.StartsWith("https://licensing.example/", (string)status["lostKeyUrl"]);
		Assert.Null(status["key"]);
		Assert.Null(status["licensee"]);
	}

	[Fact]
	public async Task ActivateKeyAnswersTheReasonAndChangesNothing()
	{
		// The status is compared as JSON text before and after both failed activations, so any
		// changed field fails the test. An empty key also gets the unavailable message rather than
		// a validation error.
		var before = (await Status()).ToString();
		Assert.Equal(Unavailable, await Refused("/License/ActivateKey?key=ABC"));
		Assert.Equal(Unavailable, await Refused("/License/ActivateKey?key="));
		Assert.Equal(before, (await Status()).ToString());
	}

	[Fact]
	public async Task ActivateTrialAnswersThatTheTrialExpired()
		=> Assert.Equal(Strings.TrialVersionExpireMessage, await Refused("/License/ActivateTrial?code=TRIAL-123"));

	[Fact]
	public async Task DeactivateAnswersTheReason()
		=> Assert.Equal(Unavailable, await Refused("/License/Deactivate"));

	[Fact]
	public async Task CheckLicenseStatusAnswersThatTheTrialExpired()
		=> Assert.Equal(Strings.TrialVersionExpireMessage, await Refused("/License/CheckLicenseStatus"));

	[Fact]
	public async Task TrialRequestsAreCheckedThenRefusedByTheServer()
	{
		// A valid name and email pass the checks and meet the server's refusal. An empty name, a
		// 61-character name and an address without @ are each refused with their own message
		// instead.
		Assert.Equal(Unavailable, await Refused("/License/GenerateTrial?name=Ann&email=ann%40example.com"));
		Assert.Equal(Strings.LicenseNameIsEmpty, await Refused("/License/GenerateTrial?name=&email=ann%40example.com"));
		Assert.Equal(Strings.LicenseNameIsTooBig, await Refused($"/License/GenerateTrial?name={new string('a', 61)}&email=ann%40example.com"));
		Assert.Equal(string.Format(Strings.LicenseNotValidEmail, "ann.example.com"), await Refused("/License/GenerateTrial?name=Ann&email=ann.example.com"));
	}

	[Fact]
	public async Task AnUnlicensedUserMeetsTheDailyQuota()
	{
		var quota = typeof(DownloadManager).GetProperty(nameof(DownloadManager.VideosDailyQuota))!;
		var downloaded = Configuration.GetValue<int>("VideosDownloaded");
		// With a quota of 1 and one video already counted, the next new video exceeds the quota.
		quota.SetValue(null, 1);
		Configuration.SetValue("VideosDownloaded", 1, false);
		try
		{
			var response = await _client.PostAsync("/Downloads/New",
				new StringContent("{\"id\":\"rnxVideo003\",\"type\":0,\"action\":2,\"aq\":128,\"vq\":3}", Encoding.UTF8, "application/json"));
			Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
			var error = JObject.Parse(AppFactory.Decode(await response.Content.ReadAsStringAsync()));
			// The error's Message is the quota resource formatted with 1, and its Data names the
			// quota kind as "video".
			Assert.Equal(string.Format(Strings.VideoDownloadQuotaExceeded, 1), (string)error["Message"]);
			Assert.Equal("video", (string)error["Data"]!["quota"]);
		}
		finally
		{
			// Restores the reflected quota to 0 and the counter to the value saved before the
			// test.
			quota.SetValue(null, 0);
			Configuration.SetValue("VideosDownloaded", downloaded, false);
		}
	}
}
