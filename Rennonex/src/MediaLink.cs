/*
 * Base type for one downloadable YouTube stream, holding its direct URL, expiry, itag, signature
 * fields and size; FromYtdlpJson builds the concrete VideoLink or AudioLink from one yt-dlp format
 * entry. UpdateLink(string) refreshes Url and the signature fields once Expire has passed by
 * re-reading media info, and otherwise asks yt-dlp for the URL when Nsig is set and Signature is
 * empty. The three-argument UpdateLink returns "format_id: id | url" entries from yt-dlp, retrying
 * failed runs and falling back to format listings, with the counter field tracking the retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Rennonex.Providers;

namespace Rennonex;

public abstract class MediaLink : IPreservable<IPreserved>
{
    /// <summary>
    /// Retry counter for the three-argument UpdateLink; because it is an instance field,
    /// overlapping calls on one instance share it.
    /// </summary>
    private int counter = 0;
    protected MediaLink()
    {
    }

    /// <summary>
    /// Получить список разных ссылок на разные качества и аудио для скачивания с помощью yt_dlp
    /// </summary>
    public List<string> UpdateLink(
        string sourceUrl,
        int? itagVideo,
        int? itagAudio
    )
    {
       
        // Cuts the input down to the bare watch, shorts, live or youtu.be URL ending at the video
        // id, so that extra parameters are not passed to yt-dlp.
        sourceUrl = ExtractVideoUrl(sourceUrl);
        counter = 0;
        // A null int? formats as an empty string, so each of these tests means HasValue; this
        // branch needs both itags and applies only when Nsig is set and Signature is empty.
        if (Nsig.NotNullOrEmpty() && Signature.IsNullOrEmpty() && !string.IsNullOrEmpty(itagVideo.ToString()) &&
            !string.IsNullOrEmpty(itagAudio.ToString()))
        {
            YtdlpWrapperRaw ytdlpWrapperRaw;
            var formatUrls = new List<string>();
            // Up to five attempts one second apart; the fifth failure returns null.
            while (true)
            {
                // A new wrapper is made for each attempt here, whereas the fallbacks below reuse
                // the last one.
                ytdlpWrapperRaw = new YtdlpWrapperRaw();
                formatUrls = new List<string>();
                // --print writes one "format_id: id | url" line per requested format, the same
                // shape that every fallback below builds by hand.
                ytdlpWrapperRaw.ExecuteSync(
                    $"--print \"format_id: %(format_id)s | %(url)s\" -f {itagVideo},{itagAudio}  {sourceUrl}");
                // A run counts as failed when its error text contains ERROR, whatever its exit
                // status.
                if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
                {
                    counter++;
                    if (counter < 5)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    else
                    {
                        return null;
                    }
                }

                break;
            }
            var input = ytdlpWrapperRaw.Output.ToString();
            // Each printed line becomes one entry; trimming first keeps a trailing newline from
            // adding an empty entry.
            formatUrls = input.Trim(' ', '\n', '\r').Split('\n').ToList();
            // When the video format is missing from the output, its URL is requested on its own
            // with -g, and if that keeps failing, it is taken from a format listing.
            if (!input.Contains($"format_id: {itagVideo}"))
            {
                counter = 0;
                var fallbackUsed = false;
                while (true)
                {
                    ytdlpWrapperRaw.ExecuteSync(
                        $"-g -f {itagVideo} {sourceUrl}");
                    if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
                    {
                        counter++;
                        if (counter < 5)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }

                        // After five failures of -g for the video itag, the counter restarts and
                        // the full format listing (-F) is fetched under the same five-try rule.
                        counter = 0;
                        while (true)
                        {
                            ytdlpWrapperRaw.ExecuteSync(
                                "-g -F " + sourceUrl);
                            if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
                            {
                                counter++;
                                if (counter < 5)
                                {
                                    Thread.Sleep(1000);
                                    continue;
                                }

                                return null;
                            }

                            break;
                        }
                        var formatsOutput = ytdlpWrapperRaw.Output.ToString();
                        var formatLines = formatsOutput.Trim().Split("\n");
                        // The format id is the first space-separated token of the second-to-last
                        // line of the trimmed listing, so if the last two lines start with "399"
                        // and "400", "399" is used.
                        var formatId = formatLines[^2].Split(' ')[0];
                        // This request has no retry; its output is used as it is.
                        ytdlpWrapperRaw.ExecuteSync($"-g -f {formatId} {sourceUrl}");
                        // The URL is labelled with the requested itagVideo rather than formatId,
                        // so callers find it under the id they asked for.
                        var result = $"format_id: {itagVideo} | {ytdlpWrapperRaw.Output.ToString()}";
                        formatUrls.Add(result);
                        fallbackUsed = true;
                        break;
                    }

                    break;
                }
                // Reached when the plain -g request succeeded, so its output is the video URL.
                if (!fallbackUsed)
                {
                    var result = $"format_id: {itagVideo} | {ytdlpWrapperRaw.Output.ToString()}";
                    formatUrls.Add(result);

                }
            }

            // The audio itag is checked the same way; counter restarts here and is then shared by
            // every loop in this block, so failures across all of them count toward one limit of
            // five.
            if (!input.Contains($"format_id: {itagAudio}"))
            {
                Thread.Sleep(800);
                counter = 0;
                string audioTrackSection = null;
                var defaultTrackAdded = false;
                while (true)
                {
                    ytdlpWrapperRaw.ExecuteSync(
                        "-g -F " + sourceUrl);
                    if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
                    {
                        counter++;
                        if (counter < 5)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }

                        return null;
                    }

                    var formatsOutput = ytdlpWrapperRaw.Output.ToString();
                    // Without an AudioTrackId, the default audio track is chosen.
                    if (string.IsNullOrEmpty(AudioTrackId))
                    {
                        var lines = formatsOutput.Split('\n');
                        var keywords = new[] { itagAudio.Value.ToString(), "(default)" };
                        // Keeps the listing lines that contain both the itag and "(default)",
                        // ignoring case.
                        var filteredLines = lines.Where(line => keywords.All(word => line.Contains(word, StringComparison.OrdinalIgnoreCase))).ToArray();
                        // Of those, the first line that starts with the itag, a hyphen and digits
                        // wins: for itag 251, a line "251-1 webm ... (default)" gives format id
                        // "251-1"; with no such line the plain itag is used.
                        var line = filteredLines.FirstOrDefault(x => Regex.IsMatch(x, $@"^{itagAudio}-\d+"));
                        var formatId = line?.Split(' ')[0] ?? itagAudio.ToString();
                        while (true)
                        {
                            ytdlpWrapperRaw.ExecuteSync(
                                $"-g -f {formatId} {sourceUrl}");
                            if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
                            {
                                counter++;
                                if (counter < 5)
                                {
                                    Thread.Sleep(1000);
                                    continue;
                                }

                                return null;
                            }

                            break;
                        }
                        // As with video, the entry is labelled with itagAudio.
                        var result = $"format_id: {itagAudio} | {ytdlpWrapperRaw.Output.ToString()}";
                        formatUrls.Add(result);
                        defaultTrackAdded = true;
                        break;
                    }
                    // With an AudioTrackId, takes the listing text that JustAfter and JustBefore
                    // cut between "{itagAudio}-" and "[" + AudioTrackId; an empty result counts as
                    // a failed attempt and the listing is fetched again.
                    audioTrackSection =
                        StringExtensions.JustBefore(StringExtensions.JustAfter(formatsOutput, $"{itagAudio}" + "-"), "[" + AudioTrackId);
                    if (!string.IsNullOrEmpty(audioTrackSection))
                        break;
                    counter++;
                    if (counter < 5)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    return null;
                }
                if (!defaultTrackAdded)
                {
                    // Puts back the cut-off prefix and marker so the listing line holding "[" +
                    // AudioTrackId can be found again; its first token, such as "251-3", becomes
                    // the format id.
                    audioTrackSection = $"{itagAudio}" + "-" + audioTrackSection + "[" + AudioTrackId;
                    var lines = audioTrackSection.Split("\n");
                    var line = lines.FirstOrDefault(x => x.Contains("[" + AudioTrackId));
                    var formatId = line.Trim().Split(' ')[0];
                    while (true)
                    {
                        ytdlpWrapperRaw.ExecuteSync(
                            $"-g -f {formatId} {sourceUrl}");
                        if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
                        {
                            counter++;
                            if (counter < 5)
                            {
                                Thread.Sleep(1000);
                                continue;
                            }

                            return null;
                        }

                        break;
                    }
                    var lastResult = $"format_id: {itagAudio} | {ytdlpWrapperRaw.Output.ToString()}";
                    formatUrls.Add(lastResult);
                }
            }

            // Entries keep the order they were added in: the --print lines first, then any
            // fallback video entry, then any fallback audio entry.
            return formatUrls;
        }

        // Video-only branch: itagVideo set and itagAudio null.
        if (Nsig.NotNullOrEmpty() && Signature.IsNullOrEmpty() && !string.IsNullOrEmpty(itagVideo.ToString()) &&
            string.IsNullOrEmpty(itagAudio.ToString()))
        {
            var formatUrls = new List<string>();
            var ytdlpWrapperRaw = new YtdlpWrapperRaw();
            counter = 0;
            while (true)
            {
                ytdlpWrapperRaw.ExecuteSync($"--print \"format_id: %(format_id)s | %(url)s\" -f {itagVideo}  {sourceUrl}");
                if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
                {
                    counter++;
                    if (counter < 5)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    return null;
                }

                break;
            }
            // The whole output is added as one entry, not split into lines.
            formatUrls.Add(ytdlpWrapperRaw.Output.ToString());
            return formatUrls;
        }

        // Audio-only branch: itagAudio set and itagVideo null.
        if (Nsig.NotNullOrEmpty() && Signature.IsNullOrEmpty() && string.IsNullOrEmpty(itagVideo.ToString()) &&
            !string.IsNullOrEmpty(itagAudio.ToString()))
        {
            var formatUrls = new List<string>();
            var ytdlpWrapperRaw = new YtdlpWrapperRaw();
            // A single attempt without retry; an ERROR here switches to the track lookup from the
            // format listing below.
            ytdlpWrapperRaw.ExecuteSync($"--print \"format_id: %(format_id)s | %(url)s\" -f {itagAudio}  {sourceUrl}");
            if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
            {
                Thread.Sleep(800);
                // The counter carries on from the listing loop into the URL loop below without a
                // reset, so both loops share one limit of five failures.
                counter = 0;
                string audioTrackSection = null;
                while (true)
                {
                    ytdlpWrapperRaw.ExecuteSync(
                        "-g -F " + sourceUrl);
                    if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
                    {
                        counter++;
                        if (counter < 5)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }

                        return null;
                    }

                    var formatsOutput = ytdlpWrapperRaw.Output.ToString();
                    audioTrackSection =
                        StringExtensions.JustBefore(StringExtensions.JustAfter(formatsOutput, $"{itagAudio}" + "-"), "[" + AudioTrackId);
                    if (!string.IsNullOrEmpty(audioTrackSection))
                        break;
                    counter++;
                    if (counter < 5)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    return null;
                }
                var fullAudioTrackSection = $"{itagAudio}" + "-" + audioTrackSection + "[" + AudioTrackId;
                var lines = fullAudioTrackSection.Split("\n");
                var line = lines.FirstOrDefault(x => x.Contains("[" + AudioTrackId));
                var formatId = line.Trim().Split(' ')[0];
                while (true)
                {
                    ytdlpWrapperRaw.ExecuteSync(
                        $"-g -f {formatId} {sourceUrl}");
                    if (ytdlpWrapperRaw.Error.ToString().Contains("ERROR"))
                    {
                        counter++;
                        if (counter < 5)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }

                        return null;
                    }

                    break;
                }
                var result = $"format_id: {itagAudio} | {ytdlpWrapperRaw.Output.ToString()}";
                formatUrls.Add(result);
            }
            else
            {
                // On success the raw --print output is the only entry.
                formatUrls.Add(ytdlpWrapperRaw.Output.ToString());
            }

            return formatUrls;
        }

        // Null also when Nsig is empty, when Signature is set, or when neither itag is given.
        return null;
    }

    /// <summary>
    /// Refreshes Url for this link's Itag: after expiry by re-reading media info, otherwise through
    /// yt-dlp only when Nsig is set and Signature is empty; an unexpired link with a Signature is
    /// left as it is.
    /// </summary>
    public void UpdateLink(string sourceUrl)
    {
        // Strips whitespace, double quotes and leading hyphens, so the value pasted into the
        // yt-dlp command stays one argument and cannot start like an option.
        if (sourceUrl != null) sourceUrl = Regex.Replace(sourceUrl, @"[\s""]", "").TrimStart('-');
        // A null Expire means the link is never treated as expired.
        if (Expire.HasValue && Expire.Value <= DateTime.Now)
        {
            var provider = new YouTubeDownloadProvider();

            provider.RunWorkerCompleted += (sender, args) =>
            {
                // A failed fetch leaves every field as it was.
                if (args.Error != null) return;

                var result = (VideoInfo)args.Result;
                // The fresh link is matched by Itag alone; with no match only a warning is logged
                // and the fields stay as they were.
                var match = result.Links.FirstOrDefault(link => link.Itag == Itag);
                if (match == null)
                {
                    Log.Warning($"No match on link update. Url: {result.SourceUrl} Itag: {Itag}");
                }
                else
                {
                    Url = match.Url;
                    Expire = match.Expire;
                    Sig = match.Sig;
                    Nsig = match.Nsig;
                    JsPlayer = match.JsPlayer;
                    // Checks the fresh link's Signature rather than this instance's, since
                    // Signature is not copied across.
                    if (Nsig.NotNullOrEmpty() && match.Signature.IsNullOrEmpty())
                    {
                        YtdlpWrapperRaw ytdlpWrapperRaw = new();
                        ytdlpWrapperRaw.ExecuteSync(
                            $"-g -f {Itag} {sourceUrl}");
                        // Url takes yt-dlp's raw -g output.
                        Url = ytdlpWrapperRaw.Output.ToString();
                    }
                  

                }
            };

            // The cleaned sourceUrl from above is passed on here.
            provider.ReceiveMediaInfo(YouTubeUrl.Parse(sourceUrl));

            // Blocks the calling thread until the provider's WaitHandle is signalled.
            provider.WaitHandle.WaitOne();
        }
        else
        {
            if (Nsig.NotNullOrEmpty() && Signature.IsNullOrEmpty())
            {
                YtdlpWrapperRaw ytdlpWrapperRaw = new();
                ytdlpWrapperRaw.ExecuteSync(
                    $"-g -f {Itag} {sourceUrl}");
                Url = ytdlpWrapperRaw.Output.ToString();
            }
        }

    }

    /// <summary>
    /// Returns null for any format that is not https or whose id is not numeric, not listed in
    /// YouTubeDownloadProvider.Itags, or marked Ignore; the itag entry decides between VideoLink
    /// and AudioLink.
    /// </summary>
    public static MediaLink FromYtdlpJson(JToken json, string sourceUrl = null)
    {
        var formatId = json["format_id"].Value<string>();
        if (!formatId.IsNumeric())
            return null;

        var protocol = json["protocol"]?.Value<string>();

        if (!"https".Equals(protocol))
            return null;

        if (!YouTubeDownloadProvider.Itags.TryGetValue(formatId.ToInt32(), out var itag))
        {
            return null;
        }

        if(itag.Ignore) return null;

        var url = json["url"]?.Value<string>();
        // ext is preferred; video_ext is used only when ext is absent.
        var fileExt = json["ext"]?.Value<string>() ?? json["video_ext"]?.Value<string>();

        // An exact filesize wins and filesize_approx is used only when filesize is missing; a null
        // size becomes 0 below, which leaves HasSize false.
        var fileSize = json["filesize"] != null
            ? json["filesize"]?.Value<long?>()
            : json["filesize_approx"]?.Value<long?>();
        // The expire value is the text after "expire=" up to the next '&' in the URL, or an empty
        // string when there is no such parameter.
        var match = Regex.Match(url, "expire=([^&]*)", RegexOptions.Singleline);
        var expire = match.Groups[1].Value;

        // Quality, width, height and HDR come from the itag table, not from the JSON.
        if (itag.IsVideoTag)
        {
            VideoFormat format;
            switch (fileExt)
            {
                case "mp4":
                    format = VideoFormat.Mp4;
                    break;

                case "webm":
                    format = VideoFormat.WebM;
                    break;
                default:
                    format = VideoFormat.Unknown;
                    break;
            }


            return new VideoLink
            {
                Url = url,
                StreamQuality = itag.AsVideoTag.Quality,
                Format = format,
                Expire = expire.UnixTimeStampToDateTime(),
                Size = fileSize ?? 0,
                Itag = formatId.ToInt32(),
                Width = itag.AsVideoTag.Width,
                Height = itag.AsVideoTag.Height,
                IsHdr = itag.AsVideoTag.IsHdr,
                SourceUrl = sourceUrl
            };
        }

        // Audio in an mp4 or m4a container maps to AudioFormat.Mp4; unlike VideoLink, no SourceUrl
        // is set here.
        AudioFormat audioFormat;
        switch (fileExt)
        {
            case "mp4":
                audioFormat = AudioFormat.Mp4;
                break;
            case "m4a":
                audioFormat = AudioFormat.Mp4;
                break;
            case "webm":
                audioFormat = AudioFormat.WebM;
                break;
            default:
                audioFormat = AudioFormat.Unknown;
                break;
        }

        return new AudioLink
        {
            Url = url,
            StreamQuality = itag.AsAudioTag.Quality,
            Format = audioFormat,
            Expire = expire.UnixTimeStampToDateTime(),
            Size = fileSize ?? 0,
            Itag = formatId.ToInt32()
        };
    }
    private string ExtractVideoUrl(string url)
    {
        string pattern = @"(?:https?:\/\/)?(?:www\.)?(?:youtube\.com\/(?:watch\?(?:[^\s""]*&)?v=|shorts\/|live\/)|youtu\.be\/)([\w-]+)";

        return Regex.Match(url, pattern).Value;
    }

    public string SourceUrl { get; set; }
    /// <summary>
    /// Gets or sets stream size in bytes
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Gets whether stream size is known
    /// </summary>
    public bool HasSize => Size > 0;
    /// <summary>
    /// Gets or sets a flag indicates that this stream contains live media
    /// </summary>
    public bool IsLive { get; set; }

    /// <summary>
    /// Gets or sets a flag indicates that this stream is from youtube adaptive link map
    /// </summary>
    public bool IsFromAdaptiveMap { get; set; }

    public string Url { get; set; }

    /// <summary>
    /// Null when unknown; UpdateLink(string) refreshes only once this is at or before the current
    /// local time.
    /// </summary>
    public DateTime? Expire { get; set; } = null;

    /// <summary>
    /// UpdateLink(string) uses it to pick the matching link from fresh media info and as the -f
    /// value for yt-dlp.
    /// </summary>
    public int Itag { get; set; }

    public string Sig { get; set; }

    /// <summary>
    /// Nsig set together with an empty Signature is the condition under which both UpdateLink
    /// methods call yt-dlp.
    /// </summary>
    public string Nsig { get; set; }

    public string Signature { get; set; }

    public string JsPlayer { get; set; }

    /// <summary>
    /// When set, the two-itag case of UpdateLink picks the audio listing line marked "[" +
    /// AudioTrackId; when empty, it picks the default track or falls back to the plain itag.
    /// </summary>
    public string AudioTrackId { get; set; }

    public abstract string MediaFormat { get; }

    public abstract string MediaQuality { get; }

    public abstract bool IsVideoLink { get; }

    public abstract bool IsAudioLink { get; }

    #region IPreservable Members

    public abstract void FromPreserved(IPreserved preservable);

    public abstract IPreserved ToPreserved();

    #endregion
}
