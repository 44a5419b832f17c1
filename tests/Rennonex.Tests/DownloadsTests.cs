/*
 * Runs each download job end to end through the in-process program's Downloads endpoints. The
 * tests poll /Downloads/Get until a download reaches the wanted status, then check the resulting
 * file's streams with ffprobe. Every test's instance points the video and audio folders at
 * temporary folders and restores the old values in Dispose. Bodies from the Downloads endpoints
 * are base64 text, decoded before parsing. A nested helper runs the program as a separate dotnet
 * process with its own data folder, so the list and a partial download can be checked across a
 * restart.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Rennonex.Tests;

/// <summary>The Downloads jobs through the real program against the site stand-in (the ids are in stubs/sites/catalogue.js).</summary>
public class DownloadsTests : IClassFixture<AppFactory>, IDisposable
{
	/// <summary>
	/// Used wherever a test must act while a download is still running.
	/// </summary>
	private const string SlowVideo = "rnxSlowVid01";
	/// <summary>
	/// Static, so all tests of the class share one folder tree for the run.
	/// </summary>
	private static readonly string Folder = Directory.CreateTempSubdirectory("rennonex-downloads").FullName;
	private static readonly string VideoFolder = Path.Combine(Folder, "video");
	private static readonly string AudioFolder = Path.Combine(Folder, "audio");

	private readonly HttpClient _client;

	/// <summary>
	/// Field initializers run before the constructor changes the folders, and xUnit builds one
	/// instance per test, so each instance keeps the values to restore.
	/// </summary>
	private readonly string _videoFolderBefore = Configuration.GetValue<string>("VideoDownloadFolder");
	private readonly string _audioFolderBefore = Configuration.GetValue<string>("AudioDownloadFolder");

	public DownloadsTests(AppFactory factory)
	{
		_client = factory.CreateClient();
		Configuration.SetValue("VideoDownloadFolder", VideoFolder, false);
		Configuration.SetValue("AudioDownloadFolder", AudioFolder, false);
	}

	public void Dispose()
	{
		Configuration.SetValue("VideoDownloadFolder", _videoFolderBefore, false);
		Configuration.SetValue("AudioDownloadFolder", _audioFolderBefore, false);
	}

	/// <summary>
	/// Body of /Downloads/New for one video, with type, action and vq sent as enum numbers and aq
	/// always 128.
	/// </summary>
	private static object Video(string id, DesiredAction action, VideoQuality quality, params string[] subtitleIds)
		=> new { id, type = (int)MediaType.Video, action = (int)action, aq = 128, vq = (int)quality, subtitleIds };

	private static StringContent Json(object body) => new(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

	private async Task<JObject> New(object request)
	{
		var response = await _client.PostAsync("/Downloads/New", Json(request));
		// Decoded before the status check, so a failed assertion shows the server's message.
		var body = AppFactory.Decode(await response.Content.ReadAsStringAsync());
		Assert.True(response.StatusCode == HttpStatusCode.OK, body);
		return JObject.Parse(body);
	}

	internal static async Task<List<JObject>> List(HttpClient client)
	{
		var downloads = JArray.Parse(AppFactory.Decode(await client.GetStringAsync("/Downloads/Get"))).Cast<JObject>().ToList();
		// Each playlist or channel download's items are appended after the top-level entries, so
		// WaitFor can find an item by its id too.
		return downloads.Concat(downloads.SelectMany(d => d["items"]?.Cast<JObject>() ?? [])).ToList();
	}

	private Task<JObject> WaitFor(JObject download, DownloadStatus status, Func<JObject, bool> also = null)
		=> WaitFor(_client, (string)download["id"], status, also);

	internal static async Task<JObject> WaitFor(HttpClient client, string id, DownloadStatus status, Func<JObject, bool> also = null)
	{
		JObject download = null;
		// Polls every 200 ms for up to 60 seconds. The optional predicate must hold as well, for
		// example progress above zero, not just the status.
		for (var stopwatch = Stopwatch.StartNew(); stopwatch.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(200))
		{
			download = (await List(client)).SingleOrDefault(d => (string)d["id"] == id);
			if (download != null && (also == null || also(download)) && (int)download["status"] == (int)status)
				return download;
		}
		// Shows the last status seen, or nothing if the id never appeared.
		Assert.Fail($"{id} is {download?["status"]}, not {status}");
		return null;
	}

	private async Task<JObject> Status(JObject download)
	{
		// Status takes a JSON array of ids and answers with an array, which here has exactly one
		// entry.
		var response = await _client.PostAsync("/Downloads/Status", Json(new[] { (string)download["id"] }));
		return (JObject)JArray.Parse(AppFactory.Decode(await response.Content.ReadAsStringAsync())).Single();
	}

	/// <summary>The codecs of the file's streams, as ffprobe reads them.</summary>
	private static string Probe(string file)
	{
		// With -of csv=p=0, ffprobe prints one codec name per stream in stream order; for example,
		// an MP4 with two embedded subtitles reads h264,aac,mov_text,mov_text.
		using var ffprobe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=codec_name -of csv=p=0 \"{file}\"") { RedirectStandardOutput = true })!;
		var codecs = ffprobe.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		ffprobe.WaitForExit();
		return string.Join(",", codecs);
	}

	[Fact]
	public async Task EachActionEndsCompletedWithAPlayableFileInItsFolder()
	{
		// The first case names a folder and file name in the request, and the file lands there
		// under that exact name. The others end in the video or audio folder for their action,
		// named after the video's title.
		var requestFolder = Path.Combine(Folder, "chosen");
		var cases = new (object request, string file, string codecs)[]
		{
			(new { id = "rnxVideo003", type = 0, action = 0, aq = 128, vq = (int)VideoQuality._240p, folder = requestFolder, filename = "my bars.mp4" },
				Path.Combine(requestFolder, "my bars.mp4"), "h264,aac"),
			(Video("rnxVideo003", DesiredAction.DownloadWebM, VideoQuality._240p), Path.Combine(VideoFolder, "Short colour bars.webm"), "vp9,opus"),
			(Video("rnxVideo003", DesiredAction.ExtractMp3, VideoQuality._240p), Path.Combine(AudioFolder, "Short colour bars.mp3"), "mp3"),
			(Video("rnxVideo003", DesiredAction.ExtractAac, VideoQuality._240p), Path.Combine(AudioFolder, "Short colour bars.m4a"), "aac"),
			(Video("rnxVideo003", DesiredAction.ExtractVorbis, VideoQuality._240p), Path.Combine(AudioFolder, "Short colour bars.ogg"), "vorbis"),
			(Video("rnxVideo003", DesiredAction.DownloadAndConvertToAvi, VideoQuality._240p), Path.Combine(VideoFolder, "Short colour bars.avi"), "mpeg4,mp3")
		};

		var downloads = new List<JObject>();
		// All six are created before any is awaited, so they are in the manager together.
		foreach (var (request, _, _) in cases)
			downloads.Add(await New(request));

		for (var i = 0; i < cases.Length; i++)
		{
			var done = await WaitFor(downloads[i], DownloadStatus.Completed);
			Assert.Equal(cases[i].file, (string)done["fileName"]);
			Assert.Equal(cases[i].codecs, Probe(cases[i].file));
		}
	}

	[Fact]
	public async Task ChosenSubtitlesAreEmbeddedOrWrittenBesideTheVideo()
	{
		var embed = Configuration.GetValue<bool>("EmbedSubtitles");
		try
		{
			// With embedding off, a chosen subtitle is written beside the file as
			// name.<language>.srt, for an MP4 and for an AVI conversion alike. With embedding on,
			// both subtitles become mov_text streams inside the MP4.
			Configuration.SetValue("EmbedSubtitles", false, false);
			var beside = await WaitFor(await New(Video("rnxVideo001", DesiredAction.DownloadMp4, VideoQuality._144p, ".en")), DownloadStatus.Completed);
			var srt = Path.ChangeExtension((string)beside["fileName"], "en.srt");
			Assert.Contains("Welcome to the test pattern tour", File.ReadAllText(srt));
			var converted = await WaitFor(await New(Video("rnxVideo001", DesiredAction.DownloadAndConvertToAvi, VideoQuality._144p, ".de")), DownloadStatus.Completed);
			Assert.Contains("Willkommen zur Testbild-Tour", File.ReadAllText(Path.ChangeExtension((string)converted["fileName"], "de.srt")));

			Configuration.SetValue("EmbedSubtitles", true, false);
			var embedded = await WaitFor(await New(Video("rnxVideo001", DesiredAction.DownloadMp4, VideoQuality._144p, ".en", ".de")), DownloadStatus.Completed);
			Assert.Equal("h264,aac,mov_text,mov_text", Probe((string)embedded["fileName"]));
		}
		finally
		{
			Configuration.SetValue("EmbedSubtitles", embed, false);
		}
	}

	[Fact]
	public async Task PlaylistAndChannelDownloadTheChosenItemsIntoTheirFolder()
	{
		// The playlist's fileName is a folder named after the playlist in the audio folder, and
		// both chosen items end as MP3s. The channel's single item lands in a folder named after
		// the channel under the video folder.
		var playlist = await New(new { id = "PLrnxSamplePicks00000000000000001", type = (int)MediaType.Playlist, action = (int)DesiredAction.ExtractMp3,
			aq = 128, vq = (int)VideoQuality._144p, playlistItems = new[] { "rnxVideo001", "rnxVideo003" } });
		var channel = await New(new { id = "UCrnxSampleStudio0000001", type = (int)MediaType.Channel, action = (int)DesiredAction.DownloadMp4,
			aq = 128, vq = (int)VideoQuality._144p, playlistItems = new[] { "rnxVideo002" } });

		playlist = await WaitFor(playlist, DownloadStatus.Completed);
		Assert.Equal(Path.Combine(AudioFolder, "Sample Studio picks"), (string)playlist["fileName"]);
		Assert.Equal(new[] { "mp3", "mp3" }, playlist["items"]!.Select(item => Probe((string)item["fileName"])));

		channel = await WaitFor(channel, DownloadStatus.Completed);
		var item = (JObject)channel["items"]!.Single();
		Assert.Equal(Path.Combine(VideoFolder, "Sample Studio", "Moving gradients in high definition.mp4"), (string)item["fileName"]);
		Assert.Equal("h264,aac", Probe((string)item["fileName"]));
	}

	[Fact]
	public async Task ALiveVideoRecordsUntilStopped()
	{
		var live = await New(Video("rnxLive0001", DesiredAction.DownloadMp4, VideoQuality._240p));
		// Also waits for a size above zero, so that data has been written before Stop is sent.
		await WaitFor(live, DownloadStatus.Recording, d => (long)d["size"] > 0);

		var status = await Status(live);
		Assert.Equal((int)DownloadStatus.Recording, (int)status["status"]);
		// Status gives the recording's duration as TimeSpan text.
		Assert.True(TimeSpan.Parse((string)status["duration"]) > TimeSpan.Zero);

		// Stop ends a recording as Completed with a playable file, while below it leaves a normal
		// download Canceled.
		Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/Downloads/Stop?id={live["id"]}")).StatusCode);
		var done = await WaitFor(live, DownloadStatus.Completed);
		Assert.Equal("h264,aac", Probe((string)done["fileName"]));
	}

	[Fact]
	public async Task StatusGetAndGetLatestShowADownloadInProgress()
	{
		var download = await New(Video(SlowVideo, DesiredAction.DownloadMp4, VideoQuality._360p));
		await WaitFor(download, DownloadStatus.Downloading, d => (double)d["progress"] > 0);

		var status = await Status(download);
		Assert.Equal((int)DownloadStatus.Downloading, (int)status["status"]);
		Assert.InRange((double)status["progress"], 0.1, 99.9);
		Assert.EndsWith("/s", (string)status["rate"]);

		var all = JArray.Parse(AppFactory.Decode(await _client.GetStringAsync("/Downloads/Get")));
		// Get lists the newest download first, and GetLatest with mediaType 0, the video type,
		// returns it too.
		Assert.Equal(download["id"], all.First()["id"]);
		var latest = JObject.Parse(AppFactory.Decode(await _client.GetStringAsync("/Downloads/GetLatest?mediaType=0")));
		Assert.Equal(download["id"], latest["id"]);

		// Removed so that it does not keep running into later tests.
		await _client.GetAsync($"/Downloads/Remove?id={download["id"]}");
	}

	[Fact]
	public async Task PauseAndResumeContinueWhereTheDownloadStopped()
	{
		var download = await New(Video(SlowVideo, DesiredAction.DownloadMp4, VideoQuality._360p));
		// Pauses only past 500,000 bytes. After resume, ContinuesToTheEnd fails if the count,
		// while Downloading, ever drops below what it was at the pause.
		await WaitFor(download, DownloadStatus.Downloading, d => BytesDownloaded(d) > 500_000);

		await _client.GetAsync($"/Downloads/Pause?id={download["id"]}");
		var paused = BytesDownloaded(await WaitFor(download, DownloadStatus.Paused));

		await _client.GetAsync($"/Downloads/Resume?id={download["id"]}");
		var done = await ContinuesToTheEnd(_client, (string)download["id"], paused);
		Assert.Equal("h264,aac", Probe((string)done["fileName"]));

		// The same pause and resume on a channel download whose only item is the slow video.
		var channel = await New(new { id = "UCrnxNightSky00000000002", type = (int)MediaType.Channel, action = (int)DesiredAction.DownloadMp4,
			aq = 128, vq = (int)VideoQuality._360p, playlistItems = new[] { SlowVideo } });
		await WaitFor(channel, DownloadStatus.Downloading);
		await _client.GetAsync($"/Downloads/Pause?id={channel["id"]}");
		await WaitFor(channel, DownloadStatus.Paused);
		await _client.GetAsync($"/Downloads/Resume?id={channel["id"]}");
		await WaitFor(channel, DownloadStatus.Completed);
	}

	[Fact]
	public async Task StopCancelsAndRetryFinishes()
	{
		// Retry takes a JSON array of ids and runs a canceled download to completion.
		var download = await New(Video(SlowVideo, DesiredAction.ExtractAac, VideoQuality._360p));
		await WaitFor(download, DownloadStatus.Downloading);

		await _client.GetAsync($"/Downloads/Stop?id={download["id"]}");
		await WaitFor(download, DownloadStatus.Canceled);

		Assert.Equal(HttpStatusCode.OK, (await _client.PostAsync("/Downloads/Retry", Json(new[] { (string)download["id"] }))).StatusCode);
		var done = await WaitFor(download, DownloadStatus.Completed);
		Assert.Equal("aac", Probe((string)done["fileName"]));
	}

	[Fact]
	public async Task RemoveDeletesTheUnfinishedPartsAndDeleteTheFinishedFile()
	{
		var active = await New(Video(SlowVideo, DesiredAction.DownloadWebM, VideoQuality._360p));
		// The part files and the final file are named in New's response, and the wait holds until
		// all of them exist, so Remove is tried while they are on disk.
		var files = active["downloadTask"]!["downloads"]!.Select(part => (string)part["fileName"]).Append((string)active["fileName"]).ToList();
		await WaitFor(active, DownloadStatus.Downloading, _ => files.All(File.Exists));

		Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/Downloads/Remove?id={active["id"]}")).StatusCode);
		// Deletion may finish after Remove answers, so the test polls for up to five seconds (50 ×
		// 100 ms).
		for (var i = 0; i < 50 && files.Any(File.Exists); i++)
			await Task.Delay(100);
		Assert.DoesNotContain(files, File.Exists);
		Assert.DoesNotContain(await List(_client), d => d["id"]!.Equals(active["id"]));

		// Delete is used on a completed download and takes its finished file away along with the
		// list entry.
		var finished = await WaitFor(await New(Video("rnxVideo003", DesiredAction.ExtractMp3, VideoQuality._144p)), DownloadStatus.Completed);
		Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/Downloads/Delete?id={finished["id"]}")).StatusCode);
		Assert.False(File.Exists((string)finished["fileName"]));
		Assert.DoesNotContain((await List(_client)), d => d["id"]!.Equals(finished["id"]));
	}

	[Fact]
	public async Task DownloadsBeyondMaxSimultaneousDownloadsWaitTheirTurn()
	{
		var limit = Configuration.GetValue<int>("MaxSimultaneousDownloads");
		Configuration.SetValue("MaxSimultaneousDownloads", 1, false);
		try
		{
			var first = await New(Video(SlowVideo, DesiredAction.DownloadMp4, VideoQuality._360p));
			var second = await New(Video("rnxVideo004", DesiredAction.DownloadMp4, VideoQuality._144p));
			// With the limit at 1, New's own response already shows the second as Queued, and
			// removing the first lets it run to completion.
			Assert.Equal((int)DownloadStatus.Queued, (int)second["status"]);

			await _client.GetAsync($"/Downloads/Remove?id={first["id"]}");
			await WaitFor(second, DownloadStatus.Completed);
		}
		finally
		{
			Configuration.SetValue("MaxSimultaneousDownloads", limit, false);
		}
	}

	[Fact]
	public async Task WrongIdsAnswerWithTheError()
	{
		var unknown = await _client.PostAsync("/Downloads/New", Json(Video("rnxMissing1", DesiredAction.DownloadMp4, VideoQuality._360p)));
		Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
		var error = JObject.Parse(AppFactory.Decode(await unknown.Content.ReadAsStringAsync()));
		Assert.Equal(Resources.Strings.UnableToObtainVideoInformation, (string)error.GetValue("message", StringComparison.OrdinalIgnoreCase));

		var retry = await _client.PostAsync("/Downloads/Retry", Json(new[] { "not-a-guid" }));
		Assert.Equal(HttpStatusCode.InternalServerError, retry.StatusCode);
		Assert.Equal("System.FormatException", (string)JObject.Parse(AppFactory.Decode(await retry.Content.ReadAsStringAsync()))["ClassName"]);
	}

	[Fact]
	public async Task TheListSurvivesARestartAndAnInterruptedDownloadResumes()
	{
		var data = Directory.CreateTempSubdirectory("rennonex-restart").FullName;
		string id;

		// First run: audio goes into the data folder, and the program is ended with SIGTERM once
		// more than 300,000 bytes are in.
		await using (var program = await SeparateProgram.Start(data))
		{
			await program.Client.GetAsync($"/Settings/Set?key=AudioDownloadFolder&value={Uri.EscapeDataString(data)}");
			var response = await program.Client.PostAsync("/Downloads/New", Json(Video(SlowVideo, DesiredAction.ExtractAac, VideoQuality._360p)));
			id = (string)JObject.Parse(AppFactory.Decode(await response.Content.ReadAsStringAsync()))["id"];
			await WaitFor(program.Client, id, DownloadStatus.Downloading, d => BytesDownloaded(d) > 300_000);
		}

		// The saved list in Rennonex/.downloads.data holds the one download, and the sum of its
		// segments' transferred counts is the amount it should resume from.
		var saved = JArray.Parse(File.ReadAllText(Path.Combine(data, "Rennonex", ".downloads.data"))).Single();
		var savedBytes = saved["downloadTask"]!["downloads"]!.Sum(part => part["segments"]!.Sum(segment => (long)segment["transferred"]));
		Assert.True(savedBytes > 0);

		await using (var program = await SeparateProgram.Start(data))
		{
			// Second run on the same data folder: the download comes back under the same id and
			// must complete without its count falling below the saved bytes.
			var done = await ContinuesToTheEnd(program.Client, id, savedBytes);
			Assert.Equal("aac", Probe((string)done["fileName"]));
		}
	}

	private static long BytesDownloaded(JObject download) => (long)download["downloadTask"]!["bytesDownloaded"];

	/// <summary>Waits for the download to complete, checking that it never has fewer bytes than it had when it stopped.</summary>
	private static Task<JObject> ContinuesToTheEnd(HttpClient client, string id, long bytesBefore)
		=> WaitFor(client, id, DownloadStatus.Completed, download =>
		{
			// Checked only while the status is Downloading. The predicate always returns true, so
			// the status alone ends the wait, while a failed check ends the test at once.
			Assert.True((int)download["status"] != (int)DownloadStatus.Downloading || BytesDownloaded(download) >= bytesBefore, "it started over");
			return true;
		});

	/// <summary>The program in a process of its own, ended the way the system ends it (SIGTERM), so that it saves and restores.</summary>
	private sealed class SeparateProgram : IAsyncDisposable
	{
		private readonly Process _process;

		private SeparateProgram(Process process, HttpClient client)
		{
			_process = process;
			Client = client;
		}

		public HttpClient Client { get; }

		public static async Task<SeparateProgram> Start(string dataFolder)
		{
			// A port picked at random from 5190 to 5289.
			var port = 5190 + Random.Shared.Next(100);
			var info = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" --urls http://127.0.0.1:{port}")
			{
				WorkingDirectory = AppContext.BaseDirectory,
				RedirectStandardOutput = true
			};
			// Points the program's data folder at the given folder, as AppFactory does for the
			// in-process program.
			info.Environment["XDG_DATA_HOME"] = dataFolder;
			var process = Process.Start(info)!;
			// Output is read asynchronously, so the child does not block on a full pipe.
			process.BeginOutputReadLine();

			var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(60) };
			// Tries every 200 ms, up to 100 times (about 20 seconds). A refused connection during
			// start-up is an HttpRequestException and is retried.
			for (var i = 0; i < 100; i++, await Task.Delay(200))
			{
				try
				{
					await client.GetStringAsync("/Application/Info");
					return new SeparateProgram(process, client);
				}
				catch (HttpRequestException)
				{
				}
			}
			process.Kill();
			throw new TimeoutException("The program did not start");
		}

		public async ValueTask DisposeAsync()
		{
			// SIGTERM lets the host stop gracefully and run its ApplicationStopping handlers,
			// DownloadManager.HandleApplicationExit among them, which the SIGKILL of Process.Kill
			// would skip.
			Process.Start("kill", $"-TERM {_process.Id}")!.WaitForExit();
			await _process.WaitForExitAsync();
			Client.Dispose();
		}
	}
}
