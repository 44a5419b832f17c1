/*
 * Drives the program's download endpoints over HTTP through the shared ElectronHost fixture, then
 * checks the host's log for the Electron calls those endpoints cause: notifications, opening a
 * file or folder, clipboard writes and message boxes. Requests go through New, which builds the
 * JSON body, or Added, which also requires a 200 reply and parses it. Logged then polls the log
 * for the line a request should produce. One host serves every test in the class, so its log and
 * settings carry over between tests, and the conversion test restores its setting in a finally
 * block.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Rennonex.Tests;

/// <summary>The jobs that go through Electron, with the program under the Electron host stand-in.</summary>
public class ElectronTests : IClassFixture<ElectronHost>
{
	private readonly ElectronHost _host;

	public ElectronTests(ElectronHost host) => _host = host;

	private HttpClient Client => _host.Client;

	/// <summary>A single video, or with playlistItems the playlist or channel's chosen items.</summary>
	private async Task<HttpResponseMessage> New(string id, DesiredAction action, VideoQuality quality, params string[] playlistItems)
		=> await Client.PostAsync("/Downloads/New", new StringContent(JsonConvert.SerializeObject(
			new { id, type = playlistItems.Length > 0 ? (int)MediaType.Playlist : 0, action = (int)action, aq = 128, vq = (int)quality, folder = _host.DataFolder, playlistItems }),
			Encoding.UTF8, "application/json"));

	/// <summary>
	/// Uses the decoded body as the assertion message, so a refused request shows the server's
	/// reason, then returns the parsed download.
	/// </summary>
	private async Task<JObject> Added(string id, DesiredAction action, VideoQuality quality, params string[] playlistItems)
	{
		var response = await New(id, action, quality, playlistItems);
		var body = AppFactory.Decode(await response.Content.ReadAsStringAsync());
		Assert.True(response.StatusCode == HttpStatusCode.OK, body);
		return JObject.Parse(body);
	}

	/// <summary>
	/// Counts every showMessageBox line in the whole host log, so boxes shown by earlier tests in
	/// the class are included.
	/// </summary>
	private int MessageBoxes => _host.Log.Count(line => line.StartsWith("[electron-host] dialog.showMessageBox"));

	private Task<JObject> Completed(JObject download) => DownloadsTests.WaitFor(Client, (string)download["id"], DownloadStatus.Completed);

	/// <summary>The host's log line for the request (its details may follow), waiting a little for it.</summary>
	private async Task<string> Logged(string what, Func<string> request)
	{
		// The expected text is built once, before polling starts. A log line matches if it equals
		// that text or continues with a space and further details.
		var expected = $"[electron-host] {what} {request()}";
		string Line() => _host.Log.FirstOrDefault(line => line == expected || line.StartsWith(expected + " "));
		// Polls up to 50 times at 100 ms, about five seconds, and then returns null, which the
		// callers' Assert.NotNull turns into a failure.
		for (var i = 0; i < 50 && Line() == null; i++)
			await Task.Delay(100);
		return Line();
	}

	[Fact]
	public async Task ACompletedDownloadIsPlayedAndShownInItsFolder()
	{
		var download = await Added("rnxVideo003", DesiredAction.ExtractMp3, VideoQuality._144p);
		// A slow video stays running, so asking to play it must open nothing; the DoesNotContain
		// check near the end confirms this.
		var running = await Added("rnxSlowVid01", DesiredAction.ExtractMp3, VideoQuality._144p);
		await Client.GetAsync($"/Downloads/PlayFile?id={running["id"]}");

		var file = (string)(await Completed(download))["fileName"];
		// Waits for the completion notification, whose text is the resource format filled with the
		// download's name.
		Assert.NotNull(await Logged("notification.show", () => string.Format(Resources.Strings.TrayNotificationDownloadCompleted, download["name"])));
		Assert.Equal(HttpStatusCode.NoContent, (await Client.GetAsync($"/Downloads/PlayFile?id={download["id"]}")).StatusCode);
		Assert.NotNull(await Logged("shell.openPath", () => file));
		await Client.GetAsync($"/Downloads/OpenFolder?id={download["id"]}");
		// Opening the folder is logged as shell.openPath on the directory of the completed file.
		Assert.NotNull(await Logged("shell.openPath", () => Path.GetDirectoryName(file)));

		Assert.DoesNotContain(_host.Log, line => line.Contains("shell.openPath") && line.Contains((string)running["fileName"]));
		// Removes the still-running download so it does not keep working in the shared host.
		await Client.GetAsync($"/Downloads/Remove?id={running["id"]}");
	}

	[Fact]
	public async Task CopyUrlPutsTheSourceOnTheClipboard()
	{
		var download = await Added("rnxVideo004", DesiredAction.ExtractMp3, VideoQuality._144p);
		Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync($"/Downloads/CopyUrl?id={download["id"]}")).StatusCode);
		// The clipboard line carries the sourceUrl given in the Added reply.
		Assert.NotNull(await Logged("clipboard.writeText", () => (string)download["sourceUrl"]));
	}

	/// <summary>rnxVideo002's best mp4 is 360p: at 720p a playlist item asks, a single video takes WebM.</summary>
	[Fact]
	public async Task ALongConversionIsAskedAndEachAnswerIsFollowed()
	{
		const string playlist = "PLrnxSamplePicks00000000000000001";
		// At 720p a single video is given WebM without any question, so no message box has been
		// shown yet.
		Assert.Equal("webm", (string)(await Added("rnxVideo002", DesiredAction.DownloadMp4, VideoQuality._720p))["fileType"]);
		Assert.Equal(0, MessageBoxes);

		try
		{
			// Button 2 makes the request answer 204 and add nothing, so the download count stays
			// the same. Button 1 keeps WebM for the item. Button 0 with remember converts to mp4.
			_host.AnswerMessageBox(2, false);
			var listed = (await DownloadsTests.List(Client)).Count;
			Assert.Equal(HttpStatusCode.NoContent, (await New(playlist, DesiredAction.DownloadMp4, VideoQuality._720p, "rnxVideo002")).StatusCode);
			Assert.Equal(listed, (await DownloadsTests.List(Client)).Count);

			_host.AnswerMessageBox(1, false);
			var item = (await Added(playlist, DesiredAction.DownloadMp4, VideoQuality._720p, "rnxVideo002"))["items"]!.Single();
			Assert.Equal("webm", (string)item["fileType"]);
			// Resets LongConversionAction to Unset so that the third request asks again.
			await Client.GetAsync($"/Settings/Set?key=LongConversionAction&value={(int)LongConversionOptions.Unset}");

			_host.AnswerMessageBox(0, true);
			var converted = await Completed(await Added(playlist, DesiredAction.DownloadMp4, VideoQuality._720p, "rnxVideo002"));
			Assert.EndsWith(".mp4", (string)converted["items"]!.Single()["fileName"]);
			// Because remember was ticked, answer 0 is stored as the setting.
			Assert.Equal("0", await Client.GetStringAsync("/Settings/Get?key=LongConversionAction"));
			// Three boxes in all, one for each playlist request; the single video asked none.
			Assert.Equal(3, MessageBoxes);
		}
		finally
		{
			// Puts the setting back to Unset even on failure, because later tests share the same
			// host.
			await Client.GetAsync($"/Settings/Set?key=LongConversionAction&value={(int)LongConversionOptions.Unset}");
		}
	}
}
