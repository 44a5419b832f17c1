using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Rennonex.Model;
using Xunit;

namespace Rennonex.Tests;

/// <summary>The rules the download jobs rest on, run without the site.</summary>
public class DownloadRulesTests
{
	/// <summary>
	/// Progressive MP4 360p (itag 18, 300 bytes), DASH MP4 720p (136, 900), DASH WebM 360p (243,
	/// 200) and 720p (247, 700), and audio MP4 128 kbps (140, 50) and WebM 160 kbps (251, 60); the
	/// expectations below rest on these itags and sizes.
	/// </summary>
	private static VideoInfo Video(string title = "Rules clip") => new()
	{
		Id = "rulesVideo1",
		Title = title,
		SourceUrl = YouTubeUrl.Parse("https://www.youtube.com/watch?v=rulesVideo1"),
		Links =
		{
			new VideoLink { Itag = 18, Format = VideoFormat.Mp4, StreamQuality = VideoQuality._360p, Url = "http://127.0.0.1:9/18", Size = 300 },
			new VideoLink { Itag = 136, Format = VideoFormat.Mp4, StreamQuality = VideoQuality._720p, IsDash = true, Url = "http://127.0.0.1:9/136", Size = 900 },
			new VideoLink { Itag = 243, Format = VideoFormat.WebM, StreamQuality = VideoQuality._360p, IsDash = true, Url = "http://127.0.0.1:9/243", Size = 200 },
			new VideoLink { Itag = 247, Format = VideoFormat.WebM, StreamQuality = VideoQuality._720p, IsDash = true, Url = "http://127.0.0.1:9/247", Size = 700 },
			new AudioLink { Itag = 140, Format = AudioFormat.Mp4, StreamQuality = AudioQuality._128kbps, Url = "http://127.0.0.1:9/140", Size = 50 },
			new AudioLink { Itag = 251, Format = AudioFormat.WebM, StreamQuality = AudioQuality._160kbps, Url = "http://127.0.0.1:9/251", Size = 60 }
		},
		Subtitles = { new Subtitle("http://127.0.0.1:9/en", "en", ".en") }
	};

	/// <summary>
	/// By default the request asks for 720p and 320 kbps, and no audio link here has 320 kbps.
	/// </summary>
	private static RequestNewDownloadObject Request(DesiredAction action, VideoQuality vq = VideoQuality._720p, AudioQuality aq = AudioQuality._320kbps) => new()
	{
		MediaId = "rulesVideo1",
		MediaType = MediaType.Video,
		Action = action,
		VideoQuality = vq,
		AudioQuality = aq,
		SubtitleIds = new List<string>(),
		PlaylistItems = new List<string>()
	};

	[Fact]
	public void EachActionPicksItsLinkAndConversion()
	{
		// At 720p DownloadMp4 takes DASH itag 136 and pairs it with MP4 audio 140, so the size is
		// the sum of both parts, 900 + 50 = 950, and no conversion is needed.
		var mp4 = VideoDownload.Construct(Video(), Request(DesiredAction.DownloadMp4));
		Assert.Equal((136, 140), (mp4.MediaLink.Itag, ((VideoLink)mp4.MediaLink).AudioLink.Itag));
		Assert.Null(mp4.ConversionProfile);
		Assert.Equal(950, mp4.Size);

		// At 360p the progressive itag 18 is chosen and no separate audio link is paired with it.
		var progressive = VideoDownload.Construct(Video(), Request(DesiredAction.DownloadMp4, VideoQuality._360p));
		Assert.Equal(18, progressive.MediaLink.Itag);
		Assert.Null(((VideoLink)progressive.MediaLink).AudioLink);

		// No 480p link exists, and WebM at 480p ends on the 360p WebM itag 243 with WebM audio
		// 251.
		var webm = VideoDownload.Construct(Video(), Request(DesiredAction.DownloadWebM, VideoQuality._480p));
		Assert.Equal((243, 251), (webm.MediaLink.Itag, ((VideoLink)webm.MediaLink).AudioLink.Itag));

		// ExtractMp3 at 128 kbps takes the MP4 audio link 140, and the profile's bit rate follows
		// the requested 128.
		var mp3 = VideoDownload.Construct(Video(), Request(DesiredAction.ExtractMp3, aq: AudioQuality._128kbps));
		Assert.Equal(140, mp3.MediaLink.Itag);
		Assert.Equal(128, Assert.IsType<Mp3ConversionProfile>(mp3.ConversionProfile).AudioBitRate);

		// ExtractAac and ExtractVorbis both take itag 243, a WebM video link, not an audio-only
		// one; Vorbis output gets the ogg file type.
		var aac = VideoDownload.Construct(Video(), Request(DesiredAction.ExtractAac));
		Assert.Equal(243, aac.MediaLink.Itag);
		Assert.Equal("m4a", Assert.IsType<AacConversionProfile>(aac.ConversionProfile).FormatName);

		var vorbis = VideoDownload.Construct(Video(), Request(DesiredAction.ExtractVorbis));
		Assert.Equal((243, "ogg"), (vorbis.MediaLink.Itag, vorbis.FileType));

		// the audio track: none chosen while the links carry ids, or one chosen while they carry none
		var tracks = Video();
		tracks.Links.OfType<AudioLink>().ToList().ForEach(audio => audio.AudioTrackId = "en.4");
		Assert.Equal(140, VideoDownload.Construct(tracks, Request(DesiredAction.ExtractMp3, aq: AudioQuality._128kbps)).MediaLink.Itag);
		var chosen = Request(DesiredAction.ExtractMp3, aq: AudioQuality._128kbps);
		chosen.AudioTrackId = "en.4";
		Assert.Equal(140, VideoDownload.Construct(Video(), chosen).MediaLink.Itag);

		// The AVI profile's VideoScale follows the height of the chosen link, 360.
		var avi = VideoDownload.Construct(Video(), Request(DesiredAction.DownloadAndConvertToAvi, VideoQuality._360p));
		Assert.Equal(VideoQuality._360p, ((VideoLink)avi.MediaLink).StreamQuality);
		Assert.Equal(360, Assert.IsType<AviConversionProfile>(avi.ConversionProfile).VideoScale);
	}

	[Fact]
	public void ConversionArgumentsNameCodecBitRateScaleAndSubtitles()
	{
		// The MP3 bit rate 192 becomes -b:a 192k, while the AAC profile, built without a bit rate,
		// writes no -b:a at all.
		var mp3 = new Mp3ConversionProfile { AudioBitRate = 192, Input = { "in.m4a" }, OutputFileName = "out.mp3" };
		Assert.Equal("-hide_banner -y -i \"in.m4a\" -vn -c:a libmp3lame -b:a 192k \"out.mp3\"", mp3.GetFfmpegCommandArgs());

		var aac = new AacConversionProfile { Input = { "in.webm" }, OutputFileName = "out.m4a" };
		Assert.Contains("-i \"in.webm\" -vn -c:a aac", aac.GetFfmpegCommandArgs());
		Assert.DoesNotContain("-b:a", aac.GetFfmpegCommandArgs());

		var avi = new AviConversionProfile { VideoScale = 480, Input = { "in.mp4" }, OutputFileName = "out.avi" };
		// In ffmpeg, scale=-2:480 sets the height to 480 and keeps the aspect ratio, with the
		// width rounded to an even number.
		Assert.Contains("-c:v mpeg4 -q:v 2 -c:a libmp3lame -vf scale=-2:480 \"out.avi\"", avi.GetFfmpegCommandArgs());

		// every input of a two-input conversion is given to ffmpeg as an input
		var vorbis = new VorbisConversionProfile { Input = { "v.webm", "a.webm" }, OutputFileName = "out.ogg" };
		Assert.StartsWith("-hide_banner -i \"v.webm\" -i \"a.webm\" -acodec libvorbis", vorbis.GetFfmpegCommandArgs());
		var webm = new WebmConversionProfile { Input = { "v.mp4", "a.m4a" }, OutputFileName = "out.webm" };
		Assert.StartsWith("-hide_banner -y -i \"v.mp4\" -i \"a.m4a\" -c:v libvpx", webm.GetFfmpegCommandArgs());

		var merge = new MergeConversionProfile { Input = { "v.webm", "a.webm" }, OutputFileName = "out.webm", Subtitles = new List<Subtitle>() };
		// With two inputs, the merge maps both and copies every stream unchanged. Subtitles become
		// webvtt for the WebM output, and mov_text for the MP4 case below.
		Assert.Equal("-hide_banner -y -i \"v.webm\" -i \"a.webm\" -map 0 -map 1 -c copy -c:s webvtt \"out.webm\"", merge.GetFfmpegCommandArgs());

		// a subtitle that can't be fetched is left out rather than failing the merge
		merge = new MergeConversionProfile { Input = { "in.mp4" }, OutputFileName = "out.mp4", Subtitles = new List<Subtitle> { new("http://127.0.0.1:9/none", "en", ".en") } };
		Assert.Equal("-hide_banner -y -i \"in.mp4\" -map 0 -c copy -c:s mov_text \"out.mp4\"", merge.GetFfmpegCommandArgs());
	}

	[Fact]
	public void NamesGetAnIndexWhenTakenInTheListOrOnDisk()
	{
		// The folder already holds an empty Taken.mp4. The first "Same" keeps its name, and the
		// second becomes "Same (1)" because the first is already in the manager's list. "Taken"
		// keeps its display name, but its file becomes "Taken (1).mp4" because that name exists on
		// disk.
		var folder = Directory.CreateTempSubdirectory("rennonex-names").FullName;
		File.WriteAllText(Path.Combine(folder, "Taken.mp4"), "");
		var request = Request(DesiredAction.DownloadMp4, VideoQuality._360p);
		request.Folder = folder;
		var added = new List<Model.Download>();

		try
		{
			added.Add(DownloadManager.AddNewVideoDownload(Video("Same"), request));
			added.Add(DownloadManager.AddNewVideoDownload(Video("Same"), request));
			added.Add(DownloadManager.AddNewVideoDownload(Video("Taken"), request));

			Assert.Equal(new[] { "Same", "Same (1)", "Taken" }, added.Select(d => d.Name));
			Assert.Equal(new[] { "Same.mp4", "Same (1).mp4", "Taken (1).mp4" }, added.Select(d => Path.GetFileName(d.FileName)));
			// Adding a download already creates its file on disk.
			Assert.All(added, d => Assert.True(File.Exists(d.FileName)));
		}
		finally
		{
			// Taken out of the static list so that other tests don't see them.
			added.ForEach(DownloadManager.Remove);
		}
	}

	[Fact]
	public void DownloadsBeyondTheLimitAreQueued()
	{
		var limit = Configuration.GetValue<int>("MaxSimultaneousDownloads");
		// Two fake downloads marked Downloading stand for running jobs. With the limit at 2,
		// launching a third makes it Queued, and pausing a queued download turns it to Paused.
		var active = Enumerable.Range(0, 2).Select(_ => new VideoDownload { Id = Guid.NewGuid(), Name = "active", Status = DownloadStatus.Downloading }).ToList();
		var waiting = new VideoDownload { Id = Guid.NewGuid(), Name = "waiting", Status = DownloadStatus.Idle };

		try
		{
			Configuration.SetValue("MaxSimultaneousDownloads", 2, false);
			active.ForEach(DownloadManager.Downloads.Add);

			DownloadManager.LaunchDownload(waiting);
			Assert.Equal(DownloadStatus.Queued, waiting.Status);

			waiting.Pause();
			Assert.Equal(DownloadStatus.Paused, waiting.Status);
		}
		finally
		{
			active.ForEach(DownloadManager.Remove);
			Configuration.SetValue("MaxSimultaneousDownloads", limit, false);
		}
	}

	[Fact]
	public void SavedDownloadsComeBackWithTheirTasksAndConversions()
	{
		// One request object is changed between adds: an MP3 with subtitle .en, then an MP4 at
		// 720p, then an MP4 at 360p for a video whose first link is marked live.
		var request = Request(DesiredAction.ExtractMp3, aq: AudioQuality._128kbps);
		request.Folder = Directory.CreateTempSubdirectory("rennonex-restore").FullName;
		request.SubtitleIds.Add(".en");
		var liveVideo = Video("Live clip");
		liveVideo.Links[0].IsLive = true;
		var mp3 = DownloadManager.AddNewVideoDownload(Video(), request);
		request.Action = DesiredAction.DownloadMp4;
		var mp4 = DownloadManager.AddNewVideoDownload(Video(), request);
		request.VideoQuality = VideoQuality._360p;
		var live = DownloadManager.AddNewVideoDownload(liveVideo, request);
		// Removed at once so that the manager's list is left as it was; only their preserved forms
		// are used below.
		new[] { mp3, mp4, live }.ToList().ForEach(DownloadManager.Remove);

		// Read back with camel-case names and TypeNameHandling.Auto, which relies on the JSON
		// naming the concrete type of each IPreserved entry; each is then turned back into a
		// VideoDownload.
		var json = new List<Model.Download> { mp3, mp4, live }.Select(d => d.ToPreserved()).ToJson();
		var restored = JsonConvert.DeserializeObject<List<IPreserved>>(json, new JsonSerializerSettings
		{
			ContractResolver = new CamelCasePropertyNamesContractResolver(),
			TypeNameHandling = TypeNameHandling.Auto
		})!.Select(p => new VideoDownload(p)).ToList();

		var profile = Assert.IsType<Mp3ConversionProfile>(restored[0].ConversionProfile);
		Assert.Equal(mp3.ConversionProfile.GetFfmpegCommandArgs(), profile.GetFfmpegCommandArgs());
		Assert.Equal(((FileDownloadTask)mp3.DownloadTask).Url, Assert.IsType<FileDownloadTask>(restored[0].DownloadTask).Url);
		Assert.Equal(".en", Assert.Single(restored[0].Subtitles).Id);

		// The 720p MP4 was split into a video part and an audio part (136 and 140), and it comes
		// back as a MultifileDownloadTask with the same part file names.
		var parts = Assert.IsType<MultifileDownloadTask>(restored[1].DownloadTask).Downloads;
		Assert.Equal(((MultifileDownloadTask)mp4.DownloadTask).Downloads.Select(d => d.FileName), parts.Select(d => d.FileName));
		Assert.Equal(140, ((VideoLink)restored[1].MediaLink).AudioLink.Itag);

		// The live link makes the third a StreamRecordingTask that writes to the download's own
		// file name.
		Assert.Equal(live.FileName, Assert.IsType<StreamRecordingTask>(restored[2].DownloadTask).FileName);
	}
}
