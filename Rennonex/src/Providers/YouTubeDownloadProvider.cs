/*
 * Turns a YouTube URL into video, playlist or channel metadata on a background worker. OnDoWork
 * picks the path by URL kind. A single video is read from its watch page and a POSTed player
 * response: ParseFmtObject and the static Itags table turn stream entries into links. If that
 * fails, the code falls back to a command-line wrapper, an embedded-player request, or an external
 * metadata endpoint. Playlists and channels first collect video ids, following continuation
 * tokens, and then start one child provider per id. A semaphore caps these at
 * MaxConcurrentParsers, a CountdownEvent joins them, and percent progress is reported along the
 * way. A static tick value shared by every instance marks a one-minute window after an HTTP 429,
 * during which single videos skip the site entirely.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GameAnalyticsSDK.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rennonex.Data;
using Rennonex.Resources;
using Rennonex.TalviNia;

namespace Rennonex.Providers;

/// <summary>
/// Uses the background-worker members inherited through DownloadProvider: CancellationPending,
/// IsBusy and ReportProgress. Playlist and channel loading create further instances of this class
/// as children, so every instance shares the static rate-limit deadline and the static Itags table.
/// </summary>
public class YouTubeDownloadProvider : DownloadProvider
{
    /// <summary>
    /// Used as both the initial and the maximum count of each SemaphoreSlim below, so at most five
    /// child providers are in flight at once during playlist, playlist-fallback, channel and
    /// channel-fallback loading.
    /// </summary>
    private const int MaxConcurrentParsers = 5;
    private const string Yt_TV = "https://www.youtube.com/tv";
    private const string GetVideoInfoUrlPattern = "https://www.youtube.com/get_video_info?video_id={0}&el=embedded&gl=US&hl=en&eurl={1}&asv=3&sts={2}";
    private const string RegexVideoDimensions = "((?<width>\\d{2,5})[x|X](?<height>\\d{2,5}))";
    private const string VPPlaylistItemsUrlPattern = "https://media-api.example/api/youtube/search?videoId={0}&token={1}&app=rennonex&includeLinks=true";
    /// <summary>
    /// Format slots: {0} receives the YouTubeUrl itself, through its string form, and {1} receives
    /// a freshly generated token. Used only by HandleSingleVideoWebFallback.
    /// </summary>
    private const string VPGetVideoDetailUrl = "https://media-api.example/api/video/details?url={0}&platform=youtube&dataType=all_videos_and_audios&country=IN&cache=full&client=default&useExternalSigApi=false&token={1}&app=Rennonex";
    private const string VPFindChannelGroupIdUrlPattern = "https://media-api.example/api/video/channel/search?q={0}&platform=youtube&maxResults=10&offset=0&country=IN&cache=full&format=v2&token={1}&app=Rennonex";
    /// <summary>
    /// {0} is the channel id, which must be present, and {1} a fresh token. Used only by
    /// HandleChannelWebFallback.
    /// </summary>
    private const string VPGetChannelVideosUrlPattern = "https://media-api.example/api/youtube/channel/videos?channelId={0}&maxResults=100&cache=full&token={1}&app=Rennonex";
    /// <summary>
    /// {0} is the playlist id and {1} a fresh token. Used only by HandlePlaylistWebFallback.
    /// </summary>
    private const string VPPlaylistMetadataUrlPattern = "https://media-api.example/api/youtube/playlist/details?playlistId={0}&maxResults=100&cache=full&format=v2&token={1}&app=Rennonex";
    private readonly Regex _dashManifestEncryptedSignatureRegex = new Regex("/s/([\\w\\.]+)", RegexOptions.Singleline);
    private readonly Regex _thumbnailsRegex = new Regex("{\\\\\"thumbnails\\\\\":\\[.*?\\]}", RegexOptions.Singleline);
    /// <summary>
    /// Drives the continuation loops in HandlePlaylist and HandleChannel. Each iteration matches it
    /// against a quoted string the code builds itself, which always matches, so those loops end
    /// only through their break and throw statements.
    /// </summary>
    private readonly Regex _playlistContinuationRegex = new Regex("\"(/browse_ajax\\?action_continuation=.*?)\"", RegexOptions.Singleline);
    /// <summary>
    /// Starts unsignalled. OnDoWork resets it when a run begins and OnRunWorkerCompleted sets it,
    /// so a caller blocking on WaitHandle wakes only after this provider's current run has
    /// completed.
    /// </summary>
    private readonly ManualResetEvent _waitHandle = new ManualResetEvent(false);
    public WaitHandle WaitHandle => _waitHandle;
    /// <summary>
    /// UTC ticks until which HandleSingleVideo skips the site and goes straight to the web
    /// fallback. It is static, so a 429 seen by any child provider affects all of them. It is read
    /// with Interlocked.Read and written with Interlocked.Exchange so 64-bit access is atomic
    /// across worker threads. Zero, the initial value, is always in the past.
    /// </summary>
    private static long _youtubeRateLimitedUntilTicks;

    /// <summary>
    /// Takes the text after the og:title meta marker up to the next quote, falls back to the base
    /// implementation when that is empty, and unescapes HTML entities only on a non-empty result.
    /// For example, a content value of Tom &amp;amp; Jerry becomes Tom &amp; Jerry.
    /// </summary>
    protected override string GetMediaTitle(string pageData)
    {
        string title = StringExtensions.JustAfter(pageData, "og:title\" content=\"", "\"");
        if (string.IsNullOrEmpty(title))
        {
            title = base.GetMediaTitle(pageData);
        }
        if (!string.IsNullOrEmpty(title))
        {
            title = ParsingHelper.UnescapeHtmlEntities(title);
        }
        return title;
    }

    protected override void OnDoWork(DoWorkEventArgs e)
    {
        // Must come first: without the reset, a handle left set by an earlier run would release
        // waiters before this run finishes.
        _waitHandle.Reset();
        YouTubeUrl url = (YouTubeUrl)e.Argument;
        // Channel is tested before playlist, so a URL flagged as both is treated as a channel.
        // Cancellation thrown from the channel and playlist paths is turned into e.Cancel. The
        // single-video branch has no such catch, so an OperationCanceledException there reaches
        // the completion handler as e.Error.
        if (url.IsChannel)
        {
            try
            {
                e.Result = HandleChannel(url);
            }
            catch (OperationCanceledException)
            {
                e.Cancel = true;
            }
        }
        else if (url.HasPlaylist)
        {
            try
            {
                // A URL carrying both a video and a playlist loads only the video when
                // IgnorePlaylist is set; otherwise the whole playlist is loaded.
                e.Result = ((url.HasVideo && url.IgnorePlaylist) ? HandleSingleVideo(url) : HandlePlaylist(url));
            }
            catch (OperationCanceledException)
            {
                e.Cancel = true;
            }
        }
        else
        {
            e.Result = HandleSingleVideo(url);
        }
    }

    protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
    {
        // The base handler runs before the handle is set, so waiters resume only after the base
        // completion logic has run. Any error message is also sent to GameAnalytics as an error
        // event prefixed with the class name.
        base.OnRunWorkerCompleted(e);
        _waitHandle.Set();
        if (e.Error != null) GameAnalytics.AddErrorEvent(GameAnalyticsSDK.Net.EGAErrorSeverity.Error, "YouTubeDownloadProvider: " + e.Error.Message);
    }

    /// <summary>
    /// Runs the request and returns its result. A WebException classed as transient is retried at
    /// most three times; the filter stops matching once attempt reaches 3, so a fourth transient
    /// failure, or any other exception, propagates to the caller. Cancellation is checked before
    /// every attempt and during each wait, and surfaces as OperationCanceledException.
    /// </summary>
    private string GetVideoFallbackResponse(Func<string> request, string videoId)
    {
        int attempt = 0;
        while (true)
        {
            if (CancellationPending) throw new OperationCanceledException();
            try
            {
                return request.Invoke();
            }
            catch (WebException ex) when (attempt < 3 && IsTransientVideoRequestError(ex))
            {
                // Default exponential backoff: attempt 0 waits 2 s, attempt 1 waits 4 s, attempt 2
                // waits 8 s.
                TimeSpan delay = TimeSpan.FromSeconds(2 << attempt);
                if (ex.Response is HttpWebResponse response)
                {
                    string retryAfter = response.Headers["Retry-After"];
                    // A positive integer Retry-After overrides the backoff, so "30" gives 30 s.
                    // Otherwise the header is tried as an HTTP date, parsed as UTC when it has no
                    // zone, and is used only if that moment is still in the future. A zero,
                    // negative, past or unparsable value keeps the backoff.
                    if (int.TryParse(retryAfter, out int seconds) && seconds > 0)
                    {
                        delay = TimeSpan.FromSeconds(seconds);
                    }
                    else if (DateTimeOffset.TryParse(retryAfter, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset retryAt) && retryAt > DateTimeOffset.UtcNow)
                    {
                        delay = retryAt - DateTimeOffset.UtcNow;
                    }
                    // The error response is not read any further, so it is disposed here before
                    // the wait to free its connection.
                    response.Dispose();
                }
                // Logs the 1-based retry number, for example "retry 2/3 in 4s" on the second
                // failure, with the delay rounded to whole seconds.
                Log.Warning($"Video [{videoId}]: temporary fallback failure; retry {attempt + 1}/3 in {delay.TotalSeconds:F0}s.", ex);
                WaitForVideoRequest(delay);
                attempt++;
            }
        }
    }

    /// <summary>
    /// With an HTTP response, 429, 408 and any status of 500 or above count as transient; 4xx codes
    /// such as 404 do not. Without a response, only timeouts, failed connects, closed connections
    /// and receive failures count, so errors such as name-resolution failures are not retried.
    /// </summary>
    private static bool IsTransientVideoRequestError(WebException ex)
    {
        if (ex.Response is HttpWebResponse response)
        {
            return response.StatusCode == HttpStatusCode.TooManyRequests || response.StatusCode == HttpStatusCode.RequestTimeout || (int)response.StatusCode >= 500;
        }
        return ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.ReceiveFailure;
    }

    /// <summary>
    /// Waits out the delay in slices of at most 100 ms and checks CancellationPending between them,
    /// so a cancel is noticed within about a tenth of a second. A zero or negative delay returns at
    /// once because the loop condition is already false. The playlist pacing relies on this when
    /// more than a second has passed.
    /// </summary>
    private void WaitForVideoRequest(TimeSpan delay)
    {
        Stopwatch pause = Stopwatch.StartNew();
        while (pause.Elapsed < delay)
        {
            if (CancellationPending) throw new OperationCanceledException();
            // Sleeps for the remaining time, capped at 100 ms and never below 0. For example, with
            // 250 ms left it sleeps 100, then 100, then 50.
            Thread.Sleep((int)Math.Clamp((delay - pause.Elapsed).TotalMilliseconds, 0, 100));
        }
    }

    private VideoInfo HandleSingleVideo(YouTubeUrl url)
    {
        // Inside the shared rate-limit window, the watch page is not requested at all.
        if (DateTime.UtcNow.Ticks < Interlocked.Read(in _youtubeRateLimitedUntilTicks)) return HandleSingleVideoWebFallback(url);
        try
        {
            // Adds a fixed pause before every watch-page request. Because children run up to five
            // at a time, this spaces out requests per child, not globally.
            Thread.Sleep(600); // to avoid YouTube blocking with 429 TooManyRequests
            // Also returns the cookies from this response. The overload below sends them back on
            // the player request.
            string pageData = HttpClientEx.GetStringWithHeader(url.GetVideoUrl(), out Dictionary<string, string> cookieHeader);
            return HandleSingleVideo(url, pageData, cookieHeader);
        }
        catch (ProviderException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Only a WebException whose response is an HTTP 429 opens the rate-limit window; every
            // other failure is just logged before falling back.
            if ((ex as WebException)?.Response is HttpWebResponse { StatusCode: HttpStatusCode.TooManyRequests })
            {
                // Sets the deadline one minute ahead for all instances. For example, a 429 at
                // 12:00:00 sends every HandleSingleVideo call in the process to the web fallback
                // until 12:01:00.
                Interlocked.Exchange(ref _youtubeRateLimitedUntilTicks, DateTime.UtcNow.AddMinutes(1).Ticks);
                Log.Warning("YouTube rate limit reached; using video fallback for the next minute.");
            }
            Log.Error("HandleSingleVideo(YouTubeUrl)", ex.WithLineNumber().WithData("Url", url.GetVideoUrl()));
        }
        return HandleSingleVideoWebFallback(url);
    }

    /// <summary>
    /// Builds the result in two stages over the same VideoInfo: first the POSTed player response,
    /// then the player response embedded in the page. The second stage only fills fields the first
    /// left empty and adds links with new itags, or audio links of a new track. If no links result,
    /// the command-line wrapper is tried. An exception while parsing also leads to the command-line
    /// wrapper, and if that fails with anything but a ProviderException, the embedded-player path at
    /// the end runs as a last resort.
    /// </summary>
    private VideoInfo HandleSingleVideo(YouTubeUrl url, string pageData, Dictionary<string, string> cookieHeader)
    {
        VideoInfo videoInfo = new VideoInfo
        {
            SourceUrl = url,
            Id = url.Id
        };
        try
        {
            string playerUrl = "https://www.youtube.com/youtubei/v1/player?prettyPrint=false";
            // JustAfter stops at the first "}}};" and drops it, so the three closing braces are
            // put back to make the text parseable. For example, {"a":{"b":{}}}; yields {"a":{"b":{
            // and becomes {"a":{"b":{}}}. If the marker is missing, only "}}}" remains,
            // JObject.Parse throws, and the catch below takes over.
            var dynamicData = StringExtensions.JustAfter(pageData, "var ytInitialData = ", "}}};") + "}}}";
            JObject pageObj = JObject.Parse(dynamicData);
            // The recursive-descent path finds visitorData wherever ytConfigData sits in the page
            // object. A missing value is only logged; the visitor-id header is then sent with no
            // value.
            var visitorData = pageObj.SelectToken("$..ytConfigData.visitorData")?.Value<string>();
            if(visitorData.IsNullOrEmpty()) Log.Warning("visitorData NOT FOUND");
            
            // The video id in the page's meta tag wins over the id parsed from the URL, so a watch
            // URL that resolves to another video asks the player endpoint for the page's id.
            string fallbackId = url.Id;
            string pageVideoId = StringExtensions.JustAfter(pageData, "<meta itemprop=\"videoId\" content=\"", "\"");
            if (pageVideoId.NotNullOrEmpty()) fallbackId = pageVideoId;
            
            // Interpolated JSON request body; doubled braces are literal braces, and only
            // fallbackId is substituted. The client fields, user agent and timestamp are sent as
            // they stand.
            string profile = $"{{\"context\": {{\"client\": {{\"clientName\": \"VISIONOS\", \"clientVersion\": \"1.02\", \"deviceMake\": \"Apple\", \"deviceModel\": \"RealityDevice17,1\", \"userAgent\": \"Mozilla/5.0 (Macintosh; Intel Mac OS X 15_7_3) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/26.0 Safari/605.1.15\", \"osName\": \"visionOS\", \"osVersion\": \"26.5.23O471\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}}}, \"videoId\": \"{fallbackId}\", \"playbackContext\": {{\"contentPlaybackContext\": {{\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": 20681}}}}, \"contentCheckOk\": true, \"racyCheckOk\": true}}";
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                {
                    "User-Agent",
                    "Mozilla/5.0 (Macintosh; Intel Mac OS X 15_7_3) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/26.0 Safari/605.1.15"
                },
                {
                    "Accept",
                    "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8"
                },
                {
                    "Accept-Language",
                    "en-us,en;q=0.5"
                },
                {
                    "X-Youtube-Client-Name",
                    "28"
                },
                {
                    "X-Youtube-Client-Version",
                    "1.71.26"
                },
                {
                    "Content-Type",
                    "application/json"
                },
                {
                    "X-Goog-Visitor-Id",
                    visitorData
                },
                {
                    "Host",
                    "www.youtube.com"
                },
                {
                    "Origin",
                    "https://www.youtube.com"
                },
                {
                    "Sec-Fetch-Mode",
                    "navigate"
                }
            };
            // Cookies from the watch-page response go back as one header. For example, {A:1, B:2}
            // becomes "A=1; B=2". An empty or null dictionary sends no Cookie header.
            if (cookieHeader != null && cookieHeader.Count != 0)
            {
                var cookieString = string.Join("; ", cookieHeader.Select(kvp => kvp.Key + "=" + kvp.Value));
                headers.Add("Cookie", cookieString);
            }
            string playerResponse = HttpClientEx.GetString(playerUrl, "POST", profile, headers);
            // A false result from stage 1 is only logged, so stage 2 still runs. An exception here
            // skips stage 2 and goes straight to the catch below.
            if (!HandleSingleVideoFromPlayerConfig(pageData, ref videoInfo, playerResponse))
                Log.Warning("Stage 1 parsing failed");

            var embeddedPlayerResponse = StringExtensions.JustAfter(pageData, "var ytInitialPlayerResponse = ", "}}};");
            // Braces are re-appended only when the marker was found. When it is absent, stage 2 is
            // skipped and counted as failed, so links from stage 1 are kept.
            if (embeddedPlayerResponse.NotNullOrEmpty()) embeddedPlayerResponse += "}}}";
            if (embeddedPlayerResponse.IsNullOrEmpty() || !HandleSingleVideoFromPlayerConfig(pageData, ref videoInfo, embeddedPlayerResponse))
                Log.Warning("Stage 2 parsing failed");

            // Links from either stage are enough to return. Only an empty list leads on to the
            // command-line wrapper.
            if (videoInfo.Links.Count > 0) return videoInfo;
            return HandleSingleVideoFallback(url, videoInfo);
        }
        catch (ProviderException)
        {
            // A ProviderException, including the VideoServerException thrown for a login-required
            // status, ends the lookup here with no further fallback.
            throw;
        }
        catch (Exception)
        {
            try
            {
                // The same wrapper call as above, reached when either parsing stage threw.
                return HandleSingleVideoFallback(url, videoInfo);
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception fallbackEx)
            {
                Log.Error("HandleSingleVideo(YouTubeUrl, string)", fallbackEx.WithLineNumber());
            }
        }

        // Reached only when the command-line wrapper threw something other than a
        // ProviderException. The original page data is passed on, so the next path can read the
        // API key and player script from it.
        return HandleSingleVideoEmbeddedPlayerFallback(url, pageData, videoInfo);
    }

    /// <summary>
    /// Merges one player-response JSON into videoInfo. Title, duration, description, views, date,
    /// thumbnails, subtitles and owner are set only while still empty, so a second call never
    /// overwrites the first. Returns false when there is no videoDetails object or no stream links.
    /// It throws VideoServerException when login is required, and, with fromFallback set, for any
    /// status other than OK. Live videos take the HLS branch and return early.
    /// </summary>
    private bool HandleSingleVideoFromPlayerConfig(string pageData, ref VideoInfo videoInfo, string playerResponseRaw, bool fromFallback = false)
    {
        // The player-script path is stamped on every link for later signature handling. The second
        // marker is tried only when the first lookup returns null.
        var jsPlayer = StringExtensions.JustAfter(pageData, "\"jsUrl\":\"", "\"") ?? StringExtensions.JustAfter(pageData, "\"PLAYER_JS_URL\":\"", "\"");
        // Read from the raw response text, not the parsed object. The value gates the audio-track
        // pass below, which runs only for "WEB".
        var clientName = StringExtensions.JustAfter(playerResponseRaw, "\"client.name\",\"value\":\"", "\"}");
        JObject playerConfig = JObject.Parse(playerResponseRaw);
        var videoDetails = playerConfig["videoDetails"];
        if (videoDetails != null)
        {
            // Plus signs are turned into spaces in the title, and likewise in the description and
            // status reason below.
            if (videoInfo.Title.IsNullOrEmpty()) videoInfo.Title = videoDetails["title"].Value<string>().Replace('+', ' ');
            if (videoInfo.Duration == 0) videoInfo.Duration = videoDetails["lengthSeconds"].Value<int>();
            if (videoInfo.Description.IsNullOrEmpty()) videoInfo.Description = videoDetails["shortDescription"].Value<string>().Replace('+', ' ');
            if (videoInfo.ViewCount == 0L && videoDetails["viewCount"] != null) videoInfo.ViewCount = videoDetails["viewCount"].Value<long>();
            if (videoInfo.PublishDate == DateTime.MinValue)
            {
                // The null-conditional chain leaves publishDate null when microformat or its
                // renderer is missing, so the date then stays at DateTime.MinValue.
                DateTime? publishDate = playerConfig["microformat"]?["playerMicroformatRenderer"]?["publishDate"]?.Value<DateTime>();
                if (publishDate.HasValue) videoInfo.PublishDate = publishDate.Value;
            }
            if (videoInfo.Thumbnails.Count == 0)
            {
                foreach (JToken thumbSource in videoDetails["thumbnail"]["thumbnails"])
                {
                    videoInfo.Thumbnails.Add(new Thumbnail(thumbSource["url"].Value<string>(), thumbSource["width"].Value<int>(), thumbSource["height"].Value<int>()));
                }
            }
            string playerStatus = playerConfig["playabilityStatus"]["status"].Value<string>();
            // LOGIN_REQUIRED always throws, with the localized age-restriction message in place of
            // the server's reason. Other non-OK statuses throw only on the fallback path. In the
            // two primary stages they fall through and simply tend to yield no links. Metadata
            // filled so far travels with the exception.
            if (playerStatus == "LOGIN_REQUIRED" || (playerStatus != "OK" && fromFallback))
            {
                string message = playerConfig["playabilityStatus"]["reason"].Value<string>().Replace('+', ' ');
                if (playerStatus == "LOGIN_REQUIRED")
                {
                    message = Strings.AgeRestrictedVideo;
                }
                throw new VideoServerException(message, videoInfo.SourceUrl.Url, videoInfo);
            }
            var links = new List<MediaLink>();
            bool? isLive = videoDetails["isLive"]?.Value<bool>();
            bool isLiveContent = videoDetails["isLiveContent"].Value<bool>();
            // Treated as live only when isLive is present and true and isLiveContent is also true.
            // A finished stream, with isLive absent or false, takes the normal format path.
            if ((isLive.HasValue && isLive.Value) && isLiveContent)
            {
                // If the first stage already handled the live stream, the second stage returns at
                // once, so the HLS links from stage 1 are kept and the manifest is not fetched
                // twice.
                if (videoInfo.IsLive) return true;
                var playerResponseM3U8 = playerConfig["streamingData"]["hlsManifestUrl"].Value<string>();
                // Downloads the HLS master manifest. An empty body leaves the link list empty, but
                // the method still returns true.
                var hlsPlaylist = HttpClientEx.GetString(playerResponseM3U8);
                if(hlsPlaylist.NotNullOrEmpty()) links.AddRange(GetLinksFromM3U8(hlsPlaylist, videoInfo.SourceUrl.Url));
                // For live videos the links replace any existing list instead of going through the
                // itag merge at the end.
                videoInfo.Links = links;
                videoInfo.Owner = new YouTubeUser();
                videoInfo.Owner.Id = videoDetails["channelId"].Value<string>();
                videoInfo.Owner.Name = videoDetails["author"].Value<string>();
                // This lookup stops at "};" instead of "}}};", so only one closing brace is
                // restored before parsing.
                var fileData = StringExtensions.JustAfter(pageData, "var ytInitialData = ", "};");
                if (fileData.NotNullOrEmpty())
                {
                    fileData += "}";
                    var fileObject = JObject.Parse(fileData);
                    var thumb = fileObject.SelectToken("$..videoOwnerRenderer.thumbnail.thumbnails[0]");
                    if (thumb != null)
                    {
                        videoInfo.Owner.Thumbnail = new Thumbnail(thumb["url"].Value<string>(), thumb["width"].Value<int>(), thumb["height"].Value<int>());
                        videoInfo.Owner.ProfileUrl = videoInfo.Owner.Thumbnail.Url;
                    }
                }

                videoInfo.IsLive = true;
                return true;
            }
            // Progressive formats. ParseFmtObject returns null for a format with no usable URL, an
            // unknown itag, or an ignored itag, and those are skipped.
            var formats = playerConfig["streamingData"]["formats"];
            if (formats != null)
            {
                YouTubeUrl src = videoInfo.SourceUrl;
                foreach (JToken fmt in formats)
                {
                    MediaLink mediaLink = ParseFmtObject(fmt, src.Url);
                    if (mediaLink == null) continue;
                    mediaLink.SourceUrl = src.Url;
                    mediaLink.JsPlayer = jsPlayer;
                    links.Add(mediaLink);
                }
            }
            // Adaptive formats are marked IsFromAdaptiveMap and, for video, IsDash. A failure on
            // one format is logged and only that format is skipped.
            var adaptiveFormats = playerConfig["streamingData"]["adaptiveFormats"];
            if (adaptiveFormats != null)
            {
                YouTubeUrl src = videoInfo.SourceUrl;
                foreach (JToken fmt in adaptiveFormats)
                {
                    try
                    {
                        MediaLink mediaLink = ParseFmtObject(fmt, src.Url);
                        if (mediaLink == null) continue;
                        mediaLink.SourceUrl = src.Url;
                        mediaLink.JsPlayer = jsPlayer;
                        if (mediaLink.IsVideoLink) mediaLink.As<VideoLink>().IsDash = true;
                        mediaLink.IsFromAdaptiveMap = true;
                        links.Add(mediaLink);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("DASH streams failed", ex);
                    }
                }
                if (clientName == "WEB")
                {
                    // A second pass over the adaptive formats records the audio tracks. A format
                    // with audioTrack.id adds one track per distinct id prefix. The first audio
                    // format without one adds a single default track and the break stops the pass,
                    // so later formats are not examined.
                    foreach (JToken fmt in adaptiveFormats)
                    {
                        try
                        {
                            string mime = fmt["mimeType"].Value<string>();
                            bool isAudio = mime.Contains("audio");
                            if (isAudio && fmt["audioTrack"]?["id"] != null)
                            {
                                // Keeps the part before the first dot, so an id such as "en.4"
                                // becomes "en". Several itags of the same language then collapse
                                // into one track.
                                string audioId = fmt["audioTrack"]["id"].Value<string>().Split('.')[0];
                                bool alreadyExists = videoInfo.AudioTracks.Any(x => x.Id == audioId);
                                bool? audioIsDefault = fmt["audioTrack"]?["audioIsDefault"]?.Value<bool>();
                                if (!alreadyExists)
                                {
                                    var audioTrack = new AudioTrack
                                    {
                                        Id = audioId,
                                        DisplayName = fmt["audioTrack"]["displayName"].Value<string>(),
                                        IsDefaultTrack = audioIsDefault.GetValueOrDefault(),
                                        Itag = fmt["itag"].Value<int>(),
                                        VId = videoInfo.Id
                                    };
                                    videoInfo.AudioTracks.Add(audioTrack);
                                }
                            }
                            else if (isAudio)
                            {
                                int foundItag = fmt["itag"].Value<int>();
                                // Deduplicated by itag here, since there is no track id to
                                // compare.
                                bool alreadyExists = videoInfo.AudioTracks.Any(x => x.Itag == foundItag);
                                if (!alreadyExists)
                                {
                                    // A stream without language data is recorded as "en", marked
                                    // default, and labelled "Default Audio" unless a display name
                                    // exists.
                                    var audioTrack = new AudioTrack { Id = "en", DisplayName = fmt["audioTrack"]?["displayName"]?.Value<string>() ?? "Default Audio", IsDefaultTrack = true, Itag = fmt["itag"].Value<int>(), VId = videoInfo.Id };
                                    videoInfo.AudioTracks.Add(audioTrack);
                                }
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("DASH audio streams failed", ex);
                        }
                    }
                }
            }
            // Caption tracks are read only once; a second stage leaves subtitles found by the
            // first untouched.
            if (videoInfo.Subtitles.Count == 0)
            {
                var tracks = playerConfig["captions"]?["playerCaptionsTracklistRenderer"]?["captionTracks"];
                if (tracks != null)
                {
                    foreach (JToken track in tracks)
                    {
                        string subtitleBaseUrl = track["baseUrl"].Value<string>();
                        var isUrlValid = Regex.IsMatch(subtitleBaseUrl, @"(?:https?:\/\/)?(?:www\.)?youtube\.com");
                        // A base URL that does not mention the site's host is treated as a
                        // relative path and prefixed with the site's origin.
                        if (!isUrlValid) subtitleBaseUrl = string.Format("https://www.youtube.com{0}", subtitleBaseUrl);

                        if (!subtitleBaseUrl.Contains("fmt=")) subtitleBaseUrl += "&fmt=srv3"; //Adding &fmt=srv3 for *.ytt type subtitle - new format
                        var fmt = Regex.Match(subtitleBaseUrl, @"fmt=(?<format>[^&]*)").Groups["format"].Value;
                        if (fmt != "srv3") subtitleBaseUrl = Regex.Replace(subtitleBaseUrl, @"fmt=(?<format>[^&]*)", "fmt=srv3");

                        var subtitle = new Subtitle(subtitleBaseUrl, track["languageCode"].Value<string>(), track["vssId"].Value<string>());
                        // Prefers the first "text" descendant anywhere in the track entry, then
                        // falls back to name.simpleText.
                        string subtitleName = track.SelectToken("..text")?.Value<string>() ?? track["name"]["simpleText"]?.Value<string>();
                        subtitle.LanguageName = subtitleName;
                        videoInfo.Subtitles.Add(subtitle);
                    }
                }
            }
            // Owner comes from videoDetails, with the profile URL built from the channel id. The
            // avatar is taken from the page's ytInitialData, found with the same one-brace restore
            // as the live branch.
            if (videoInfo.Owner == null)
            {
                videoInfo.Owner = new YouTubeUser();
                videoInfo.Owner.Id = videoDetails["channelId"].Value<string>();
                videoInfo.Owner.Name = videoDetails["author"].Value<string>();
                videoInfo.Owner.ProfileUrl = "https://www.youtube.com/channel/" + videoInfo.Owner.Id;
                var fileData = StringExtensions.JustAfter(pageData, "var ytInitialData = ", "};");
                if (fileData.NotNullOrEmpty())
                {
                    fileData += "}";
                    var fileObject = JObject.Parse(fileData);
                    var thumb = fileObject.SelectToken("$..videoOwnerRenderer.thumbnail.thumbnails[0]");
                    if (thumb != null) videoInfo.Owner.Thumbnail = new Thumbnail(thumb["url"].Value<string>(), thumb["width"].Value<int>(), thumb["height"].Value<int>());
                }
            }
            // Returns false when no links were parsed, even though metadata may already have been
            // written into videoInfo.
            if (links.Count <= 0) return false;
            foreach (var link in links)
            {
                // Skips an incoming link when an existing link has the same itag and, for audio,
                // the same track id. Video itags therefore appear once, while audio links sharing
                // an itag, such as one per language track, are all kept. For example, stage 2's
                // itag 18 is dropped if stage 1 added 18, and so is a second itag-140 audio link
                // of the same track, but itag-140 links of two tracks both remain.
                if (videoInfo.Links.Any(l => l.Itag == link.Itag && (!link.IsAudioLink || l.AudioTrackId == link.AudioTrackId))) continue;
                videoInfo.Links.Add(link);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs the external command-line tool synchronously, reads its JSON dump from standard output,
    /// and rebuilds the VideoInfo from it, restoring the original SourceUrl and Id. Returns only
    /// when links exist. Any ProviderException, including the one thrown for an empty link list, is
    /// replaced by a fresh one carrying the current videoInfo. Other exceptions are logged and
    /// rethrown, which sends the caller to the embedded-player path.
    /// </summary>
    private VideoInfo HandleSingleVideoFallback(YouTubeUrl url, VideoInfo videoInfo)
    {
        try
        {
            YtdlpWrapperRaw yw = new YtdlpWrapperRaw();
            // Double quotes are stripped from the URL so it cannot close the quoted argument
            // early. The JavaScript runtime option points the tool at NodeWrapper's executable.
            yw.ExecuteSync("--js-runtimes node:" + NodeWrapper.ExeName + " --dump-json \"" + url.GetVideoUrl().Replace("\"", string.Empty) + "\"");
            var json = yw.Output.ToString();
            videoInfo = VideoInfo.FromYtdlpJson(JToken.Parse(json));
            videoInfo.SourceUrl = url;
            videoInfo.Id = url.Id;
            if (videoInfo.Links.Count > 0)
            {
                return videoInfo;
            }
            throw new ProviderException(Strings.UnableToObtainVideoInformation, videoInfo.SourceUrl.Url, videoInfo);
        }
        catch (ProviderException)
        {
            // Normalizes every ProviderException from the try block into the same "unable to
            // obtain" message, using whichever VideoInfo was current when it was thrown.
            throw new ProviderException(Strings.UnableToObtainVideoInformation, videoInfo.SourceUrl.Url, videoInfo);
        }
        catch (Exception ex)
        {
            Log.Error("HandleSingleVideoFallback(url,videoInfo)", ex.WithLineNumber());
            throw;
        }
    }
    /// <summary>
    /// The last resort for a single video. It reads the API key and player-script path from the
    /// page, downloads that script to find the signature timestamp, and POSTs an embedded-player
    /// profile. The response is parsed with fromFallback set, so any status other than OK throws
    /// VideoServerException. It throws ProviderException when no links result.
    /// </summary>
    private VideoInfo HandleSingleVideoEmbeddedPlayerFallback(YouTubeUrl url, string pageData, VideoInfo videoInfo)
    {
        string videoId = url.Id;
        string pageVideoId = StringExtensions.JustAfter(pageData, "<meta itemprop=\"videoId\" content=\"", "\"");
        if (pageVideoId.NotNullOrEmpty()) videoId = pageVideoId;
        // The key is the text between the INNERTUBE_API_KEY marker and the next "\"," sequence. It
        // is appended to the player endpoint as a query parameter.
        var appKey = StringExtensions.JustAfter(pageData, "\"INNERTUBE_API_KEY\":\"", "\",");
        string playerUrl = "https://www.youtube.com/youtubei/v1/player?key=" + appKey;
        var playerJs = StringExtensions.JustAfter(pageData, "\"jsUrl\":\"", "\"") ?? StringExtensions.JustAfter(pageData, "\"PLAYER_JS_URL\":\"", "\"");
        var js = HttpClientEx.GetString("https://www.youtube.com" + playerJs);
        // Takes the first five-digit value after either key spelling, with optional spaces around
        // the colon. For example, "sts:12345" yields "12345".
        var sts = Regex.Match(js, @"(?:signatureTimestamp|sts)\s*:\s*(?<sts>[0-9]{5})", RegexOptions.Singleline).Groups["sts"].Value;
        
        string profile = $"{{\"context\": {{\"client\": {{\"clientName\": \"TVHTML5_SIMPLY_EMBEDDED_PLAYER\", \"clientVersion\": \"2.0\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}, \"thirdParty\": {{\"embedUrl\": \"https://www.youtube.com/\"}}}}, \"videoId\": \"{videoId}\", \"playbackContext\": {{\"contentPlaybackContext\": {{\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": {sts}}}}}, \"contentCheckOk\": true, \"racyCheckOk\": true}}";
        string playerResponse = HttpClientEx.GetString(playerUrl, "POST", profile);
        HandleSingleVideoFromPlayerConfig(pageData, ref videoInfo, playerResponse, true);
        
        if (videoInfo.Links.Count > 0)
        {
            return videoInfo;
        }
        throw new ProviderException(Strings.UnableToObtainVideoInformation, videoInfo.SourceUrl.Url, videoInfo);
    }

    /// <summary>
    /// Used when the site is rate-limited or its page cannot be loaded. It calls the external
    /// detail endpoint with transient-error retries, then maps each entry under streams.videos and
    /// streams.audios through the Itags table. It adds the single thumbnail and the caption list,
    /// and sets an empty owner. An empty body raises ProviderException; an "error" field raises
    /// VideoServerException.
    /// </summary>
    private VideoInfo HandleSingleVideoWebFallback(YouTubeUrl url)
    {
        Log.Debug("Executing Single Video Fallback");
        // A new token is generated on each call. The YouTubeUrl is formatted through its string
        // form into the url parameter.
        string fallbackApi = string.Format(
            VPGetVideoDetailUrl, url, Authorization.GenerateVP3Token());
        
        // The lambda is invoked again on each retry, so every attempt issues a fresh GET to the
        // same URL.
        string pageData = GetVideoFallbackResponse(() => HttpClientEx.GetString(fallbackApi), url.Id);
        if (string.IsNullOrEmpty(pageData)) throw new ProviderException(Strings.UnableToObtainVideoInformation, url.GetVideoUrl());

        JObject videoData = JObject.Parse(pageData);
        VideoInfo videoInfo = new VideoInfo
        {
            SourceUrl = url,
            Id = url.Id
        };
        
        if (videoData["error"] != null)
        {
            throw new VideoServerException(videoData["error"].ToString(), videoInfo.SourceUrl.Url);
        }

        videoInfo.Title = videoData["metadata"]["title"].ToString();
        videoInfo.Description = videoData["metadata"]?["description"]?.Value<string>();

        var videoLinksCount = videoData["streams"]["videos"].Children().Count();

        var audioLinksCount = videoData["streams"]["audios"].Children().Count();
        var totalTrackLinks = videoLinksCount + audioLinksCount;
        // Pre-sizes the list for every entry in both arrays. Entries whose itag is missing from
        // the table are still dropped below.
        List<MediaLink> links = new List<MediaLink>(totalTrackLinks);

        foreach (var item in videoData["streams"]["videos"].Children())
        {
            var streamUrl = item["url"].ToString();
            var itagHit = item["itag"].ToObject<int>();
            // Expiry and size come from the stream URL's query string. For example,
            // "...&clen=524288&..." gives a size of 524288, and a URL without clen gives 0 rather
            // than triggering a length request.
            var expire = Regex.Match(streamUrl, @"expire=([^&]*)", RegexOptions.Singleline).Groups[1].Value.ToInt64();
            var clen = Regex.Match(streamUrl, @"clen=([^&]*)", RegexOptions.Singleline).Groups[1].Value;
            var size = !string.IsNullOrEmpty(clen) ? clen.ToInt64() : 0L;
            // Unknown itags are skipped silently here, unlike ParseFmtObject, which logs them. The
            // Ignore flag is not consulted on this path.
            if (Itags.TryGetValue(itagHit, out Itag itag))
            {
                // The link type follows the table entry, not the array it came from, so an audio
                // itag listed under "videos" still becomes an AudioLink.
                if (itag is VideoItag)
                {
                    var vlink = new VideoLink
                    {
                        Url = streamUrl,
                        StreamQuality = itag.AsVideoTag.Quality,
                        Format = itag.AsVideoTag.Format,
                        Expire = DateTimeUtil.UnixTimeStampToDateTime(expire),
                        Size = size,
                        IsDash = itag.AsVideoTag.IsDash,
                        IsHdr = itag.AsVideoTag.IsHdr,
                        Height = item["height"]?.Value<int>() ?? itag.AsVideoTag.Height,
                        Width = item["width"]?.Value<int>() ?? itag.AsVideoTag.Width
                    };
                    links.Add(vlink);
                }
                else
                {
                    var alink = new AudioLink
                    {
                        Url = streamUrl,
                        StreamQuality = itag.AsAudioTag.Quality,
                        Format = itag.AsAudioTag.Format,
                        Expire = DateTimeUtil.UnixTimeStampToDateTime(expire),
                        Size = size
                    };
                    links.Add(alink);
                }
            }
        }
        // Same mapping as the loop above, applied to the endpoint's audio array.
        foreach (var item in videoData["streams"]["audios"].Children())
        {
            var streamUrl = item["url"].ToString();
            var itagHit = item["itag"].ToObject<int>();
            var expire = Regex.Match(streamUrl, @"expire=([^&]*)", RegexOptions.Singleline).Groups[1].Value.ToInt64();
            var clen = Regex.Match(streamUrl, @"clen=([^&]*)", RegexOptions.Singleline).Groups[1].Value;
            var size = !string.IsNullOrEmpty(clen) ? clen.ToInt64() : 0L;
            if (Itags.TryGetValue(itagHit, out Itag itag))
            {
                if (itag is VideoItag)
                {
                    var vlink = new VideoLink
                    {
                        Url = streamUrl,
                        StreamQuality = itag.AsVideoTag.Quality,
                        Format = itag.AsVideoTag.Format,
                        Expire = DateTimeUtil.UnixTimeStampToDateTime(expire),
                        Size = size,
                        IsDash = itag.AsVideoTag.IsDash,
                        IsHdr = itag.AsVideoTag.IsHdr,
                        Height = item["height"]?.Value<int>() ?? itag.AsVideoTag.Height,
                        Width = item["width"]?.Value<int>() ?? itag.AsVideoTag.Width
                    };
                    links.Add(vlink);
                }
                else
                {
                    var alink = new AudioLink
                    {
                        Url = streamUrl,
                        StreamQuality = itag.AsAudioTag.Quality,
                        Format = itag.AsAudioTag.Format,
                        Expire = DateTimeUtil.UnixTimeStampToDateTime(expire),
                        Size = size
                    };
                    links.Add(alink);
                }
            }
        }
        // The endpoint gives a single thumbnail URL without dimensions, so it is stored as 0×0.
        var thumbUrl = videoData["metadata"]["thumbnail_url"].Value<string>();
        if (!string.IsNullOrEmpty(thumbUrl))
        {
            videoInfo.Thumbnails.Add(new Thumbnail(thumbUrl, 0, 0));
        }
        var subtitles = videoData["captions"];
        if (subtitles != null)
        {
            foreach (var item in subtitles)
            {
                var subtitleBaseUrl = item["url"].Value<string>();
                var isUrlValid = Regex.IsMatch(subtitleBaseUrl, @"(?:https?:\/\/)?(?:www\.)?youtube\.com");
                // As in the player path, a caption URL that does not mention the site's host is
                // treated as relative and prefixed with its origin.
                if (!isUrlValid) subtitleBaseUrl = string.Format("https://www.youtube.com{0}", subtitleBaseUrl);

                if (!subtitleBaseUrl.Contains("fmt=")) subtitleBaseUrl += "&fmt=srv3"; //Adding &fmt=srv3 for *.ytt type subtitle - new format
                var fmt = Regex.Match(subtitleBaseUrl, @"fmt=(?<format>[^&]*)").Groups["format"].Value;
                if (fmt != "srv3") subtitleBaseUrl = Regex.Replace(subtitleBaseUrl, @"fmt=(?<format>[^&]*)", "fmt=srv3");

                // The language code fills both the code and the id argument, because this response
                // has no separate track id.
                var subtitle = new Subtitle(subtitleBaseUrl, item["language_code"].Value<string>(), item["language_code"].Value<string>())
                {
                    LanguageName = item["language"]?.Value<string>()
                };
                videoInfo.Subtitles.Add(subtitle);
            }
        }
        // The owner is left as an empty user object; this endpoint's response is not read for
        // channel data.
        videoInfo.Owner = new YouTubeUser();
        videoInfo.Links = links;
        return videoInfo;
    }

    /// <summary>
    /// Mix-type lists, recognized by id prefix, are read by walking watch pages. Other playlists
    /// are read from the playlist page plus browse continuations, in one of two page shapes. Every
    /// collected id is then loaded by a child provider, at most five at a time and at least one
    /// second apart, and the results are ordered by playlist index or by publish date. Any failure
    /// except cancellation or a server alert switches to HandlePlaylistWebFallback.
    /// </summary>
    private MediaInfo HandlePlaylist(YouTubeUrl url)
    {
        // Ids starting with any of these two-letter prefixes have no browsable playlist page and
        // are read through the watch-page panel instead.
        var mixPlaylistPrefixes = new string[] { "RD", "UL", "PU", "OL" };
        List<string> playlistItems = new List<string>();
        PlaylistInfo playlistInfo = new PlaylistInfo()
        {
            SourceUrl = url,
            Id = url.Playlist
        };

        var isYouTubeMixPlaylist = mixPlaylistPrefixes.Any(url.Playlist.StartsWith);
        try
        {
            string dataContent = string.Empty, pageData = string.Empty;
            List<Dictionary<string, string>> playlistRenderer = null;
            var isOldPlaylist = true;
            var playlistIsShorts = false;

            if (isYouTubeMixPlaylist)
            {
                var parsedPlaylist = false;
                // The last 11 characters of the list id seed the first watch page. For example,
                // "RDabcdefghijk" starts from "abcdefghijk".
                string vId = url.Playlist.Substring(url.Playlist.Length - 11);
                int pageIndex = 1;
                // Each round loads the watch page for the current seed within the list and adds
                // only ids not collected yet. The next round seeds from the last collected id. The
                // walk stops when a page adds nothing new, or when the panel is missing after the
                // first successful round.
                while (true)
                {
                    var pagedUrl = "https://youtube.com/watch?v=" + vId + "&list=" + url.Playlist;
                    pageData = HttpClientEx.GetString(pagedUrl);
                    dataContent = StringExtensions.JustAfter(pageData, "var ytInitialData = ", "};") + "}";
                    if (dataContent.IsNullOrEmpty()) throw new ProviderException(Strings.UnableToObtainPlaylistInformation);
                    var fileObject = JObject.Parse(dataContent);
                    var playlist = fileObject.SelectToken("contents.twoColumnWatchNextResults.playlist.playlist");
                    // On the very first round a missing panel is not caught here; the indexer on
                    // the next line throws and the outer catch sends the playlist to the fallback.
                    if (playlist == null && parsedPlaylist) break;
                    var ytFirstIds = playlist["contents"].Select(js => js.SelectToken("playlistPanelVideoRenderer.videoId")?.Value<string>()).Where(i => !string.IsNullOrEmpty(i)).ToList();
                    // Reassigned every round, so after the loop it holds only the last page's
                    // panel entries. Later ordering gives indexes to those ids alone.
                    playlistRenderer = playlist["contents"].Where(item =>
                     {
                         var w = item["playlistPanelVideoRenderer"]?["videoId"]?.Value<string>();
                         return !string.IsNullOrEmpty(w);
                     }).Select(item =>
                      {
                          return new Dictionary<string, string>
                         {
                            { "videoId", item["playlistPanelVideoRenderer"]?["videoId"]?.Value<string>() },
                            { "index", item["playlistPanelVideoRenderer"]?["navigationEndpoint"]?["watchEndpoint"]?["index"]?.Value<string>() }
                         };
                      }).ToList();
                    var ids = new List<string>(ytFirstIds.Count);
                    foreach (var id in ytFirstIds)
                    {
                        // List.Contains scans the whole list, so deduplication costs grows with
                        // the number of ids collected so far.
                        if (playlistItems.Contains(id)) continue;
                        ids.Add(id);
                    }

                    if (ids.Count > 0) playlistItems.AddRange(ids);
                    else break;
                    vId = playlistItems.Last();
                    // Title, first thumbnail and the preview event come from the first successful
                    // page only.
                    if (!parsedPlaylist)
                    {
                        string playlistTitle = playlist["title"].Value<string>();
                        var thumbUrl = playlist.SelectToken("contents.[0].playlistPanelVideoRenderer.thumbnail.thumbnails.[0].url")?.Value<string>();
                        playlistInfo.Title = playlistTitle;
                        if (!string.IsNullOrEmpty(thumbUrl)) playlistInfo.Thumbnails.Add(new Thumbnail(thumbUrl, 0, 0));
                        RaisePreviewInfoEvent(playlistInfo);
                        parsedPlaylist = true;
                    }

                    pageIndex++;
                }
            }
            else
            {
                pageData = HttpClientEx.GetString(url.GetPlaylistUrl());
                dataContent = StringExtensions.JustAfter(pageData, "var ytInitialData = ", "};");
                if (dataContent.IsNullOrEmpty()) throw new ProviderException(Strings.UnableToObtainPlaylistInformation);

                dataContent += "}";
                var fileObject = JObject.Parse(dataContent);
                // A server alert of type ERROR ends the lookup with its first text run as the
                // message. That VideoServerException is rethrown by the catch at the end instead
                // of triggering the fallback.
                var errorItems = fileObject.SelectTokens("$.alerts..alertRenderer");
                foreach (var item in errorItems)
                {
                    if (item["type"].Value<string>() == "ERROR")
                    {
                        var message = item["text"]["runs"][0]["text"].Value<string>();
                        throw new VideoServerException(message, url.ToString());
                    }
                }

                var playlistMetaData = fileObject.SelectToken("microformat.microformatDataRenderer");
                // Three page shapes are tried in turn: a playlistVideoListRenderer, then a
                // richGridRenderer, then the bare itemSectionRenderer. The last one sets
                // playlistIsShorts, which selects the lockupViewModel branch below.
                var videoListRenderer = fileObject.SelectToken("$.contents.twoColumnBrowseResultsRenderer.tabs[0].tabRenderer.content.sectionListRenderer..itemSectionRenderer.contents[0].playlistVideoListRenderer");
                if (videoListRenderer == null) videoListRenderer = fileObject.SelectToken("$.contents.twoColumnBrowseResultsRenderer.tabs[0].tabRenderer.content.sectionListRenderer..itemSectionRenderer.contents[0].richGridRenderer");
                if (videoListRenderer == null)
                {
                    videoListRenderer = fileObject.SelectToken("$.contents.twoColumnBrowseResultsRenderer.tabs[0].tabRenderer.content.sectionListRenderer..itemSectionRenderer");
                    playlistIsShorts = true;
                }
                playlistInfo.Title = playlistMetaData["title"].Value<string>();
                playlistInfo.Description = playlistMetaData["description"].Value<string>();
                foreach (var thumbSource in playlistMetaData["thumbnail"]["thumbnails"])
                {
                    playlistInfo.Thumbnails.Add(new Thumbnail(thumbSource["url"].Value<string>(), thumbSource["width"].Value<int>(), thumbSource["height"].Value<int>()));
                }
                // Owner data comes from videoOwnerRenderer when present. Otherwise it is taken
                // from playlistHeaderRenderer without an avatar, and each lookup there may yield
                // null.
                var videoOwnerRendererData = fileObject.SelectToken("$..videoOwnerRenderer");
                if (videoOwnerRendererData != null)
                {
                    playlistInfo.Owner = new YouTubeUser();
                    playlistInfo.Owner.Id = videoOwnerRendererData.SelectToken("$.title..browseId").Value<string>();
                    playlistInfo.Owner.Name = videoOwnerRendererData.SelectToken("$.title..text").Value<string>();
                    playlistInfo.Owner.ProfileUrl = "https://youtube.com" + videoOwnerRendererData.SelectToken("$.title..canonicalBaseUrl").Value<string>();
                    var thumbs = videoOwnerRendererData.SelectToken("$..thumbnails[0]");
                    playlistInfo.Owner.Thumbnail = new Thumbnail(thumbs["url"].Value<string>(), thumbs["width"].Value<int>(), thumbs["height"].Value<int>());
                }
                else
                {
                    var playlistHeaderRenderer = fileObject.SelectToken("$..playlistHeaderRenderer");
                    playlistInfo.Owner = new YouTubeUser();
                    playlistInfo.Owner.Id = playlistHeaderRenderer.SelectToken("$..ownerEndpoint..browseId")?.Value<string>();
                    playlistInfo.Owner.Name = playlistHeaderRenderer.SelectToken("$..ownerText..text")?.Value<string>();
                    playlistInfo.Owner.ProfileUrl = "https://youtube.com" + playlistHeaderRenderer.SelectToken("$..ownerEndpoint..canonicalBaseUrl")?.Value<string>();
                }

                // The preview is raised before any video is loaded, so the caller can show title
                // and owner while the items are still being fetched.
                RaisePreviewInfoEvent(playlistInfo);
                if (!playlistIsShorts)
                {
                    isOldPlaylist = videoListRenderer["contents"].Any(i => i.SelectToken("playlistVideoRenderer", false) != null);
                    string videoIdPath = isOldPlaylist ? "playlistVideoRenderer.videoId" : "richItemRenderer..reelWatchEndpoint.videoId";
                    playlistItems.AddRange(videoListRenderer["contents"].Select(jt => jt.SelectToken(videoIdPath)?.Value<string>()).Where(i => !string.IsNullOrEmpty(i)));
                    // Only playlistVideoRenderer entries contribute indexes, so reel entries end
                    // up ordered at the end.
                    playlistRenderer = videoListRenderer["contents"].Where(item =>
                    {
                        var w = item["playlistVideoRenderer"]?["videoId"]?.Value<string>();
                        return !string.IsNullOrEmpty(w);
                    }).Select(item =>
                    {
                        return new Dictionary<string, string>
                        {
                            { "videoId", item["playlistVideoRenderer"]?["videoId"]?.Value<string>() },
                            { "index", item["playlistVideoRenderer"]?["navigationEndpoint"]?["watchEndpoint"]?["index"]?.Value<string>() }
                        };
                    }).ToList();
                    // The continuation token is looked for in three places, in order: the old
                    // continuations array, then the last entry's continuationCommand, then a
                    // continuationCommand nested in a commandExecutorCommand.
                    var continuation = videoListRenderer.SelectToken("continuations[0].nextContinuationData.continuation", false)?.Value<string>();
                    if (continuation == null)
                    {
                        continuation = videoListRenderer.SelectToken("$..contents[-1:].continuationItemRenderer.continuationEndpoint.continuationCommand.token")?.Value<string>();
                        if (continuation == null)
                        {
                            continuation = videoListRenderer.SelectToken("$..contents[-1:].continuationItemRenderer.continuationEndpoint.commandExecutorCommand.commands..continuationCommand.token")?.Value<string>();
                        }
                    }

                    if (continuation.NotNullOrEmpty())
                    {
                        // The client context JSON is cut verbatim from the page between these two
                        // markers and is embedded unchanged as the "context" object of every
                        // continuation POST.
                        var responseContext = StringExtensions.JustBefore(StringExtensions.JustAfter(pageData, "INNERTUBE_CONTEXT\":"), ",\"INNERTUBE_CONTEXT_CLIENT_NAME");
                        pageData = "\"/browse_ajax?action_continuation=1&amp;continuation=" + continuation + "\"";
                        int retry = 0;
                        Match m;
                        for (m = _playlistContinuationRegex.Match(pageData); m.Success; m = _playlistContinuationRegex.Match("\"/browse_ajax?action_continuation=1&amp;continuation=" + continuation + "\""))
                        {
                            string playlistContinuationUrl = "https://www.youtube.com/youtubei/v1/browse?prettyPrint=false";
                            var postData = $"{{\"context\":{responseContext},\"continuation\":\"{continuation}\"}}";
                            pageData = HttpClientEx.GetString(playlistContinuationUrl, "POST", postData, new Dictionary<string, string>
                            {
                                { "Content-Type", "application/json" }
                            });
                            // A reload reply re-sends the same request. The for-loop's iterator
                            // runs on continue, and retry++ < 3 allows three retries, so a fourth
                            // reload throws. The outer catch then switches to the fallback.
                            if (pageData == "{\"reload\":\"now\"}")
                            {
                                if (retry++ < 3) continue;
                                throw new InvalidOperationException(Strings.UnableToObtainPlaylistInformation);
                            }
                            JToken t;
                            // The loop ends when a reply has no appendContinuationItemsAction or,
                            // below, when it carries no further token.
                            if ((t = JObject.Parse(pageData).SelectToken("$..appendContinuationItemsAction")) == null) break;
                            JToken itemSection = t.SelectToken("continuationItems");
                            // Continuation pages add ids only. playlistRenderer is not extended in
                            // this branch, so those later items have no index and sort after the
                            // first page.
                            playlistItems.AddRange(itemSection.Select(jt => jt.SelectToken("playlistVideoRenderer.videoId")?.Value<string>()).Where(i => !string.IsNullOrEmpty(i)));
                            continuation = t.SelectToken("$..continuationItems[-1:].continuationItemRenderer.continuationEndpoint.continuationCommand.token")?.Value<string>();
                            if (!continuation.NotNullOrEmpty()) break;
                        }
                    }
                }
                else
                {
                    // In this branch, true means the first page uses lockupViewModel entries.
                    // Their contentId is collected and duplicates on this page are dropped.
                    isOldPlaylist = videoListRenderer["contents"].Any(i => i.SelectToken("lockupViewModel", false) != null);
                    string videoIdPath = isOldPlaylist ? "lockupViewModel.contentId" : "richItemRenderer..reelWatchEndpoint.videoId";
                    playlistItems.AddRange(videoListRenderer["contents"].Select(jt => jt.SelectToken(videoIdPath)?.Value<string>()).Where(i => !string.IsNullOrEmpty(i)).Distinct());
                    playlistRenderer = videoListRenderer["contents"].Where(item =>
                    {
                        var w = item["lockupViewModel"]?["contentId"]?.Value<string>();
                        return !string.IsNullOrEmpty(w);
                    }).Select(item =>
                    {
                        return new Dictionary<string, string>
                        {
                            { "videoId", item["lockupViewModel"]?["contentId"]?.Value<string>() },
                            { "index", item["lockupViewModel"]?["rendererContext"]?["commandContext"]?["onTap"]?["innertubeCommand"]?["watchEndpoint"]?["index"]?.Value<string>() }
                        };
                    }).DistinctBy(d => d["videoId"]).ToList();
                    var continuation = videoListRenderer.SelectToken("$..contents[-1:].continuationItemViewModel.continuationCommand.innertubeCommand.continuationCommand.token")?.Value<string>();
                    if (continuation.NotNullOrEmpty())
                    {
                        var responseContext = StringExtensions.JustBefore(StringExtensions.JustAfter(pageData, "INNERTUBE_CONTEXT\":"), ",\"INNERTUBE_CONTEXT_CLIENT_NAME");
                        pageData = "\"/browse_ajax?action_continuation=1&amp;continuation=" + continuation + "\"";
                        int retry = 0;
                        Match m;
                        for (m = _playlistContinuationRegex.Match(pageData); m.Success; m = _playlistContinuationRegex.Match("\"/browse_ajax?action_continuation=1&amp;continuation=" + continuation + "\""))
                        {
                            string playlistContinuationUrl = "https://www.youtube.com/youtubei/v1/browse?prettyPrint=false";
                            var postData = $"{{\"context\":{responseContext},\"continuation\":\"{continuation}\"}}";
                            pageData = HttpClientEx.GetString(playlistContinuationUrl, "POST", postData, new Dictionary<string, string>
                            {
                                { "Content-Type", "application/json" }
                            });
                            if (pageData == "{\"reload\":\"now\"}")
                            {
                                if (retry++ < 3) continue;
                                throw new InvalidOperationException(Strings.UnableToObtainPlaylistInformation);
                            }
                            JToken t;
                            if ((t = JObject.Parse(pageData).SelectToken("$..appendContinuationItemsAction")) == null) break;
                            JToken itemSection = t.SelectToken("continuationItems");
                            playlistItems.AddRange(itemSection.Select(jt => jt.SelectToken("lockupViewModel.contentId")?.Value<string>()).Where(i => !string.IsNullOrEmpty(i)));
                            // Unlike the branch above, continuation pages here also append index
                            // entries, so ordering covers the whole list.
                            playlistRenderer.AddRange(t.SelectToken("continuationItems").Where(item =>
                            {
                                var w = item["lockupViewModel"]?["contentId"]?.Value<string>();
                                return !string.IsNullOrEmpty(w);
                            }).Select(item =>
                            {
                                return new Dictionary<string, string>
                                {
                                    { "videoId", item["lockupViewModel"]?["contentId"]?.Value<string>() },
                                    { "index", item["lockupViewModel"]?["rendererContext"]?["commandContext"]?["onTap"]?["innertubeCommand"]?["watchEndpoint"]?["index"]?.Value<string>() }
                                };
                            }));
                            continuation = t.SelectToken("$..continuationItems[-1:].continuationItemViewModel.continuationCommand.innertubeCommand.continuationCommand.token")?.Value<string>();
                            if (!continuation.NotNullOrEmpty()) break;
                        }
                    }
                }

            }
            Log.Info($"Playlist [{url.Playlist}]: fetched {playlistItems.Count} video IDs ({playlistItems.Distinct().Count()} unique).");
            // One count per collected id, duplicates included. With zero ids the event starts
            // already set, so Wait returns at once and the playlist is returned empty.
            var waitHandle = new CountdownEvent(playlistItems.Count);
            var gate = new SemaphoreSlim(MaxConcurrentParsers, MaxConcurrentParsers);
            var items = new ConcurrentBag<VideoInfo>();
            Stopwatch parserPacer = Stopwatch.StartNew();

            foreach (var v in playlistItems)
            {
                // Takes a concurrency slot before starting the next child. The completion handler
                // releases it.
                gate.Wait();
                if (CancellationPending) throw new OperationCanceledException();
                // Keeps child starts at least one second apart: a start 0.3 s after the previous
                // one waits 0.7 s, and a longer gap gives a negative delay that returns at once.
                WaitForVideoRequest(TimeSpan.FromSeconds(1) - parserPacer.Elapsed);
                parserPacer.Restart();
                var childProvider = new YouTubeDownloadProvider();
                childProvider.RunWorkerCompleted += (sender, args) =>
                {
                    // Only successful, non-cancelled results are kept; failed and cancelled
                    // children are logged. The returned list can therefore be shorter than the id
                    // list.
                    if (args.Error == null && !args.Cancelled) items.Add((VideoInfo)args.Result);
                    else if (args.Error != null) Log.Error($"Playlist [{url.Playlist}]: failed to load video [{v}].", args.Error);
                    else Log.Warning($"Playlist [{url.Playlist}]: loading video [{v}] was cancelled.");
                    // Counts this completion before its own Signal, and the percentage is capped
                    // at 99 so that 100 is reported only after ordering. For example, with 8 ids
                    // the third completion gives 3 / 0.08 = 37.5, reported as 37.
                    int completedCount = (waitHandle.InitialCount - waitHandle.CurrentCount) + 1;
                    if (IsBusy)
                    {
                        try
                        {
                            // Progress is sent only while this worker is still busy, and any
                            // exception from ReportProgress is swallowed so a finished or
                            // cancelled parent does not break the child's callback.
                            ReportProgress(Math.Min(99, (int)(completedCount / (waitHandle.InitialCount / 100f))), playlistInfo);
                        }
                        catch { }
                    }
                    // The slot is released before the countdown is signalled, so the final Signal,
                    // which wakes Wait, happens after every slot has been returned.
                    gate.Release();
                    waitHandle.Signal();
                };
                // Mix lists leave isOldPlaylist true and always load watch URLs. Only reel-based
                // pages load shorts URLs.
                childProvider.ReceiveMediaInfo(YouTubeUrl.Parse(string.Format("https://www.youtube.com/{0}", isOldPlaylist ? "watch?v=" + v : "shorts/" + v)));
            }
            waitHandle.Wait();
            if (playlistRenderer?.Count > 0)
            {
                // A repeated videoId keeps its first index, and an entry without an index adds
                // none.
                var indexMap = new Dictionary<string, int>();
                foreach (var d in playlistRenderer)
                    if (int.TryParse(d["index"], out int entryIndex)) indexMap.TryAdd(d["videoId"], entryIndex);
                // Videos without a known index get int.MaxValue and go last in completion order,
                // since OrderBy is stable. For example, indexes a:0, b:1 turn results [c, b, a]
                // into [a, b, c].
                var orderedItems = items
                    .OrderBy(v => indexMap.TryGetValue(v.Id, out int index) ? index : int.MaxValue)
                    .ToList();
                playlistInfo.Items = orderedItems;
            }
            else
            {
                // With no index data at all, videos are ordered oldest first by publish date.
                playlistInfo.Items = items.OrderBy(o => o.PublishDate).ToList();
            }
            Log.Info($"Playlist [{url.Playlist}]: returning {playlistInfo.Items.Count} videos from {playlistItems.Count} fetched IDs.");
            ReportProgress(100, playlistInfo);
            return playlistInfo;
        }
        catch (OperationCanceledException) { throw; }
        catch (VideoServerException) { throw; }
        catch (Exception ex)
        {
            Log.Error("Playlist [" + url.Playlist + "]: parsing failed; using playlist fallback.", ex);
            // The fallback works from the playlist id alone and discards everything parsed so far.
            return HandlePlaylistWebFallback(url.Playlist);
        }
    }

    /// <summary>
    /// Obtains the playlist details and its videos from the fallback API.
    /// </summary>
    private PlaylistInfo HandlePlaylistWebFallback(string playlistId)
    {
        Log.Debug("Executing Playlist Fallback");
        string fallbackApi = string.Format(
            VPPlaylistMetadataUrlPattern, playlistId, Authorization.GenerateVP3Token());

        PlaylistInfo playlistInfo = new PlaylistInfo()
        {
            SourceUrl = YouTubeUrl.Parse("https://www.youtube.com/playlist?list=" + playlistId)
        };
        string pageData = HttpClientEx.GetString(fallbackApi);
        JObject playlistData = JObject.Parse(pageData);
        if (!string.IsNullOrEmpty(playlistData["error"]?.Value<string>()))
        {
            throw new VideoServerException(playlistData["error"]?.Value<string>(), playlistInfo.SourceUrl.Url);
        }

        playlistInfo.Id = playlistId;
        playlistInfo.Title = playlistData["data"]["title"].Value<string>();
        playlistInfo.Description = playlistData["data"]["description"].Value<string>();
        playlistInfo.Thumbnails.Add(new Thumbnail(playlistData["data"]["thumbnailUrl"].Value<string>(), 0, 0));
        // Pre-sized from the reported item count, but this list is replaced wholesale once loading
        // finishes.
        playlistInfo.Items = new List<VideoInfo>(playlistData["data"]["itemCount"].Value<int>());

        RaisePreviewInfoEvent(playlistInfo);

        var playlistJobs = playlistData["data"]["videos"]
            .Select(r => r["url"].Value<string>())
            .ToList();

        var waitHandle = new CountdownEvent(playlistJobs.Count);
        var gate = new SemaphoreSlim(MaxConcurrentParsers, MaxConcurrentParsers);
        var items = new ConcurrentBag<VideoInfo>();
        foreach (var p in playlistJobs)
        {
            gate.Wait();
            if (CancellationPending) throw new OperationCanceledException();
            var childProvider = new YouTubeDownloadProvider();
            childProvider.RunWorkerCompleted += (sender, args) =>
            {
                if (args.Error == null && !args.Cancelled) items.Add((VideoInfo)args.Result);
                // Signals first, so the count below includes this completion. For example, with 4
                // videos the second completion reports 2 / 0.04 = 50. The IsSet guard keeps a late
                // callback from signalling past zero.
                if (!waitHandle.IsSet)
                {
                    waitHandle.Signal();
                }
                var count = waitHandle.InitialCount - waitHandle.CurrentCount;
                if (IsBusy)
                {
                    try
                    {
                        ReportProgress((int)(count / (waitHandle.InitialCount / 100f)), playlistInfo);
                    }
                    catch { }
                }
                gate.Release();
            };
            childProvider.ReceiveMediaInfo(YouTubeUrl.Parse(p));
        }

        waitHandle.Wait();
        // Items come out of the concurrent bag in no defined order; no sorting is applied here.
        playlistInfo.Items = items.ToList();
        return playlistInfo;
    }

    /// <summary>
    /// Requests the endpoint with retries and returns the error, if any; the response is given in content.
    /// </summary>
    private Exception GetContentFromYoutubeApi(string endpointUrl, out string content)
    {
        var retryCount = 0;
        content = null;
        Exception ex;
        while (true)
        {
            try
            {
                content = HttpClientEx.GetString(endpointUrl);

                return null;
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    // The error body is expected to be JSON; a body that does not parse makes
                    // JObject.Parse throw out of the method.
                    var error = HttpClientEx.ParseWebResponse(e.Response as HttpWebResponse);
                    JObject jsonResult = JObject.Parse(error);
                    var apiError = jsonResult["error"];
                    if (apiError !=null)
                    {
                        var domain = apiError["errors"][0]["domain"].ToString();
                        var reason = apiError["errors"][0]["reason"].ToString();
                        var message = apiError["errors"][0]["message"].ToString();

                        // Both reasons map to a fixed private-playlist message with no retry.
                        if (reason == "playlistItemsNotAccessible" || reason == "playlistNotFound")
                        {
                            ex = new VideoServerException("This playlist seems to be Private. Please try with another playlist.");
                            break;
                        }

                        // Runs only while fewer than three retries have been used. When no keys
                        // remain it falls through to the plain retry below. Once the counter
                        // reaches three, a usage-limit error takes the else branch and returns the
                        // server's message.
                        if (domain == "usageLimits" && retryCount < 3)
                        {
                            Log.Info("Bad auth key. Setting up new one");
                            // the key has over used or might be have some access issue
                            YouTubeApi.ApiKeys.Remove(YouTubeApi.ApiKey);
                            if (YouTubeApi.ApiKeys.Count > 0)
                            {
                                YouTubeApi.ApiKey = YouTubeApi.ApiKeys.ElementAt(new Random().Next(0, YouTubeApi.ApiKeys.Count));
                                retryCount++;
                                continue;
                            }
                        }
                        else
                        {
                            ex = new VideoServerException(message);
                            break;
                        }
                    } 
                }
                if (retryCount < 3)
                {
                    retryCount++;
                    continue;
                }
                else
                {
                    ex = new ProviderException("Could not obtain playlist items");
                }
                break;
            }
        }
        return ex;
    }

    /// <summary>
    /// Turns one streamingData format into an AudioLink or VideoLink. The URL comes from the url
    /// field, or from the signatureCipher query string when url is absent, and the encrypted "s"
    /// value is kept as Sig. Expiry, the "n" parameter and size are read from the URL. Returns null
    /// when there is no URL, when the itag is unknown (logged and sent to analytics) or when the
    /// table marks it Ignore.
    /// </summary>
    public MediaLink ParseFmtObject(JToken fmt, string sourceUrl)
    {
        int itagHit = fmt["itag"].Value<int>();
        string urlHit = fmt["url"]?.Value<string>();
        string mimeTypeHit = fmt["mimeType"].Value<string>();
        string expire = string.Empty;
        var qualityLabel = fmt["qualityLabel"]?.Value<string>();
        string streamDataHit = fmt["signatureCipher"]?.Value<string>();
        long sizeCalculated = 0L;
        string sigHit = null;
        string nsigHit = null;
        if (string.IsNullOrEmpty(urlHit) && !StringExtensions.IsNullOrEmpty(streamDataHit))
        {
            var streamDataList = streamDataHit.Split('&');
            foreach (var streamDataField in streamDataList)
            {
                // Splits on the first '=' only, so a value containing '=' stays whole. For
                // example, "s=ab=c" gives key "s" and value "ab=c". Keys other than url and s are
                // ignored.
                var fieldPair = new Regex("=").Split(streamDataField, 2);
                string key = fieldPair[0];
                switch (key)
                {
                    case "url":
                        {
                            // The cipher's url field is percent-encoded inside the query string
                            // and is decoded once here.
                            urlHit = System.Uri.UnescapeDataString(fieldPair[1]);
                            break;
                        }

                    case "s":
                        {
                            //Encrypted signature is sent if the video is an age restricted video.
                            sigHit = fieldPair[1];
                            break;
                        }
                }
            }
        }
        string mainUrl = urlHit;
        if (StringExtensions.NotNullOrEmpty(mainUrl))
        {
            expire = Regex.Match(mainUrl, @"expire=([^&]*)", RegexOptions.Singleline).Groups[1].Value;
            // Matches n only as a whole parameter after '?' or '&', so "sn=" does not match. For
            // example, "...&n=abc&..." gives "abc", and a URL without it gives an empty string.
            nsigHit = Regex.Match(mainUrl, @"(&|\?)n=([^&]*)", RegexOptions.Singleline).Groups[2].Value;
            var clen = Regex.Match(mainUrl, @"clen=([^&]*)", RegexOptions.Singleline).Groups[1].Value;
            if(StringExtensions.NotNullOrEmpty(clen))
            {
                sizeCalculated = clen.ToInt64();
            }
            else
            {
                // Without clen in the URL, the size is fetched with a separate request, one per
                // such format.
                sizeCalculated = HttpClientEx.ReadContentLength(mainUrl);
            }
        }
        else
        {
            return null;
        }
        Itag itag;
        if (Itags.ContainsKey(itagHit))
        {
            itag = Itags[itagHit];
            if (itag.Ignore)
            {
                return null;
            }
        }
        else
        {
            Log.Warning("Found unknown itag " + itagHit);
            GameAnalytics.AddDesignEvent("error:info:new_itag", itagHit);
            return null;
        }

        //Maybe is a DASH adaptive Link
        bool isAudioLink = mimeTypeHit.Contains("audio");
        // The container is the text between the slash and the first semicolon. For example,
        // video/webm; codecs="vp9" gives "webm".
        var format = StringExtensions.JustAfter(mimeTypeHit, "/", ";");
        if (isAudioLink)
        {
            AudioFormat af;
            switch (format)
            {
                case "mp4":
                    af = AudioFormat.Mp4;
                    break;
                case "webm":
                    af = AudioFormat.WebM;
                    break;
                default:
                    af = AudioFormat.Unknown;
                    break;
            }
            bool? audioIsDefault = fmt["audioTrack"]?["audioIsDefault"]?.Value<bool>();    
            // Keeps the part of the track id before the first dot, as the track pass does; the
            // value is null when the format has no audioTrack.
            string? audioId = fmt["audioTrack"]?["id"]?.Value<string>()?.Split('.')[0];
            var audioLink = new AudioLink
            {
                Url = urlHit,
                StreamQuality = itag.AsAudioTag.Quality,
                Format = af,
                Expire = DateTimeUtil.UnixTimeStampToDateTime(expire),
                Size = sizeCalculated,
                Itag = itagHit,
                Sig = sigHit,
                Nsig = nsigHit,
                IsDefaultTrack = audioIsDefault.GetValueOrDefault(),
                AudioTrackId = audioId
            };
            return audioLink;
        }
        else
        {
            VideoFormat vf;
            switch (format)
            {
                case "mp4":
                    vf = VideoFormat.Mp4;
                    break;
                case "web":
                    vf = VideoFormat.WebM;
                    break;
                case "webm":
                    vf = VideoFormat.WebM;
                    break;
                case "x-flv":
                    vf = VideoFormat.Flv;
                    break;
                default:
                    vf = VideoFormat.Unknown;
                    break;
            }
            var videoLink = new VideoLink
            {
                Url = urlHit,
                StreamQuality = itag.AsVideoTag.Quality,
                Format = vf,
                Expire = DateTimeUtil.UnixTimeStampToDateTime(expire),
                Size = sizeCalculated,
                Itag = itagHit,
                Width = itag.AsVideoTag.Width,
                Height = itag.AsVideoTag.Height,
                Sig = sigHit,
                Nsig = nsigHit,
                IsHdr = itag.AsVideoTag.IsHdr
            };
            // For 4320p formats the quality label overrides the table's quality, and width and
            // height come from the format itself, defaulting to 0 when absent.
            if (qualityLabel == "4320p") videoLink.StreamQuality = VideoQuality._4320p;
            else if (qualityLabel == "4320p60") videoLink.StreamQuality = VideoQuality._4320p60fps;

            if (videoLink.StreamQuality == VideoQuality._4320p || videoLink.StreamQuality == VideoQuality._4320p60fps)
            {
                videoLink.Width = fmt["width"]?.Value<int>() ?? 0;
                videoLink.Height = fmt["height"]?.Value<int>() ?? 0;
            }
            return videoLink;
        }
    }

    /// <summary>
    /// Scans the HLS master manifest text for variant-playlist URLs and reads the itag, expiry and
    /// signature from their path segments. Each becomes a live link built from the Itags table.
    /// Video links are always flagged live; audio links are always MP3 and take IsLive from the
    /// table. Unknown itags are logged and skipped.
    /// </summary>
    private List<MediaLink> GetLinksFromM3U8(string m3u8, string sourceUrl)
    {
        List<MediaLink> result = new List<MediaLink>();

        foreach (Match item in Regex.Matches(m3u8, "https://[^\"\\s]+\\.m3u8"))
        {
            string urlHit = item.Value;

            // A URL without an /itag/N/ segment keeps 0, which has no table entry, so it is
            // skipped below.
            int itagHit = 0;
            Match matchForItag = Regex.Match(urlHit, "/itag/(\\d+)/");
            if (matchForItag.Success) itagHit = matchForItag.Groups[1].Value.ToInt32();

            string expire = string.Empty;
            Match matchForExpire = Regex.Match(urlHit, "/expire/(\\d+)/");
            if (matchForExpire.Success) expire = matchForExpire.Groups[1].Value;

            string signature = string.Empty;
            // Takes the text up to the next slash after the signature segment; an absent segment
            // leaves an empty signature.
            Match matchForSignature = Regex.Match(urlHit, "/signature/(.*?)/");
            if (matchForSignature.Success) signature = matchForSignature.Groups[1].Value;

            Itag itag;
            if (Itags.ContainsKey(itagHit))
            {
                itag = Itags[itagHit];
            }
            else
            {
                Log.Warning("Found unknown live itag " + itagHit);
                GameAnalytics.AddDesignEvent("error:info:new_itag", itagHit);
                continue;
            }

            MediaLink multiPartLink;
            if (itag.IsVideoTag)
            {
                multiPartLink = new VideoLink
                {
                    Url = urlHit,
                    StreamQuality = itag.AsVideoTag.Quality,
                    Format = itag.AsVideoTag.Format,
                    Expire = DateTimeUtil.UnixTimeStampToDateTime(expire),
                    Itag = itagHit,
                    IsDash = itag.AsVideoTag.IsDash,
                    IsLive = true,
                    Width = itag.Width,
                    Height = itag.Height,
                    Signature = signature,
                    IsHdr = itag.AsVideoTag.IsHdr
                };
            }
            else
            {
                multiPartLink = new AudioLink
                {
                    Url = urlHit,
                    StreamQuality = itag.AsAudioTag.Quality,
                    Format = AudioFormat.Mp3,
                    Expire = DateTimeUtil.UnixTimeStampToDateTime(expire),
                    Itag = itagHit,
                    Signature = signature,
                    IsLive = itag.IsLive
                };
            }

            result.Add(multiPartLink);
        }

        return result;
    }

    /// <summary>
    /// Reads the channel page's ytInitialData, which comes in one of two header shapes, and raises
    /// the preview. It collects video ids from the second tab's grid and its continuations, then
    /// loads each id through child providers, at most five at a time with no start pacing. Any
    /// failure other than cancellation switches to HandleChannelWebFallback.
    /// </summary>
    private ChannelInfo HandleChannel(YouTubeUrl url)
    {
        try
        {
            List<string> videoIds = new();
            var pageData = HttpClientEx.GetString(url.GetChannelUrl());
            string dataContent = StringExtensions.JustAfter(pageData, "var ytInitialData = ", "};");
            if (dataContent.IsNullOrEmpty()) throw new ProviderException(Strings.UnableToObtainPlaylistInformation);

            dataContent += "}";
            // The handle is preferred as the id when the URL has one; the owner's Id below reuses
            // this value.
            ChannelInfo channelInfo = new ChannelInfo() { SourceUrl = url, Id = url.ChannelHandle.NotNullOrEmpty() ? url.ChannelHandle : url.ChannelId };
            JObject fileObject = JObject.Parse(dataContent);
            YouTubeUser channel = new YouTubeUser();
            var metaData = fileObject.SelectToken("$.header.c4TabbedHeaderRenderer");
            if (metaData == null)
            {
                metaData = fileObject.SelectToken("$.header.pageHeaderRenderer");
                channel.Name = metaData["pageTitle"].Value<string>();
                // The [-1:] slice takes the last avatar source listed.
                var thumb = metaData.SelectToken("$..avatar..sources[-1:]");
                channel.Thumbnail = new Thumbnail(thumb["url"].Value<string>(), thumb["width"].Value<int>(), thumb["height"].Value<int>());
                // Keeps the text before the first space, so "1.2M subscribers" becomes "1.2M". A
                // missing token leaves Subscribers null.
                channelInfo.Subscribers = metaData.SelectToken("$..metadata..metadataRows[-1:].metadataParts[0].text.content")?.Value<string>()?.JustBefore(" ");
                channelInfo.Description = metaData.SelectToken("$..description..description.content")?.Value<string>();
                var banners = metaData.SelectToken("$..banner..image.sources");
                if (banners != null)
                {
                    foreach (var thumbSource in banners)
                    {
                        channelInfo.Thumbnails.Add(new Thumbnail(thumbSource["url"].Value<string>(), thumbSource["width"].Value<int>(), thumbSource["height"].Value<int>()));
                    }
                }
            }
            else
            {
                channel.Name = metaData["title"].Value<string>();
                var thumb = metaData.SelectToken("avatar.thumbnails[-1:]");
                channel.Thumbnail = new Thumbnail(thumb["url"].Value<string>(), thumb["width"].Value<int>(), thumb["height"].Value<int>());
                channelInfo.Description = metaData.SelectToken("tagline.channelTaglineRenderer.content")?.Value<string>();
                // If the count token is missing, videoCount has no value, .Value throws, and the channel
                // goes to the fallback.
                var videoCount = metaData.SelectToken("videosCountText.runs[0].text")?.Value<int>();
                channelInfo.Videos.Capacity = videoCount.Value;
                channelInfo.Subscribers = metaData.SelectToken("subscriberCountText.simpleText")?.Value<string>()?.JustBefore(" ");
                foreach (var thumbSource in metaData["tvBanner"]["thumbnails"])
                {
                    channelInfo.Thumbnails.Add(new Thumbnail(thumbSource["url"].Value<string>(), thumbSource["width"].Value<int>(), thumbSource["height"].Value<int>()));
                }
            }
            channel.Id = channelInfo.Id;
            channel.ProfileUrl = url.GetChannelUrl();
            channelInfo.Owner = channel;
            RaisePreviewInfoEvent(channelInfo);

            // Videos are read from the tab at index 1 of the browse results.
            JToken videoListRenderer = fileObject.SelectToken("$.contents.twoColumnBrowseResultsRenderer.tabs[1].tabRenderer.content.richGridRenderer");
            videoIds.AddRange(videoListRenderer["contents"].Select(jt => jt.SelectToken("$..lockupViewModel.contentId")?.Value<string>()).Where(vId => vId.NotNullOrEmpty()));
            // Takes the first continuation token found anywhere under the grid.
            var chContinuation = videoListRenderer.SelectToken("..continuationItemRenderer.continuationEndpoint.continuationCommand.token")?.Value<string>();
            if (chContinuation.NotNullOrEmpty())
            {
                pageData = "\"/browse_ajax?action_continuation=1&amp;continuation=" + chContinuation + "\"";
                int retry = 0;
                Match m;
                for (m = _playlistContinuationRegex.Match(pageData); m.Success; m = _playlistContinuationRegex.Match("\"/browse_ajax?action_continuation=1&amp;continuation=" + chContinuation + "\""))
                {
                    string continuationUrl = "https://www.youtube.com/youtubei/v1/browse?key=YOUTUBE_API_KEY_PLACEHOLDER";
                    // Unlike the playlist path, the continuation request sends a fixed WEB client
                    // context rather than one copied from the page, with the token added as a
                    // top-level field.
                    JObject postData = JObject.Parse("{\"context\":{\"client\":{\"clientName\":\"WEB\",\"clientVersion\":\"2.20240422.01.00\"}}}");
                    postData.Add("continuation", chContinuation);
                    var responseData = HttpClientEx.GetString(continuationUrl, "POST", postData.ToString(), new Dictionary<string, string>
                    {
                        { "Content-Type", "application/json" }
                    });
                    // Same reload handling as the playlist loops: three retries of the same
                    // request, then InvalidOperationException, which the catch below turns into
                    // the fallback.
                    if (responseData == "{\"reload\":\"now\"}")
                    {
                        if (retry++ < 3) continue;
                        throw new InvalidOperationException(Strings.UnableToObtainPlaylistInformation);
                    }
                    JToken continuationAction;
                    if ((continuationAction = JObject.Parse(responseData).SelectToken("$..appendContinuationItemsAction")) == null) break;
                    JToken continuationItems = continuationAction.SelectToken("continuationItems");
                    videoIds.AddRange(continuationItems.Select(jt => jt.SelectToken("$..lockupViewModel.contentId")?.Value<string>()).Where(vId => vId.NotNullOrEmpty()));
                    chContinuation = continuationAction.SelectToken("$..continuationItems[-1:].continuationItemRenderer.continuationEndpoint.continuationCommand.token")?.Value<string>();
                    if (!chContinuation.NotNullOrEmpty()) break;
                }
            }
            // With zero ids the event starts already set and the channel is returned with no
            // videos.
            CountdownEvent waitHandle = new CountdownEvent(videoIds.Count);
            var gate = new SemaphoreSlim(MaxConcurrentParsers, MaxConcurrentParsers);
            var channelVideos = new ConcurrentBag<VideoInfo>();
            foreach (var videoId in videoIds)
            {
                gate.Wait();
                if (CancellationPending) throw new OperationCanceledException();
                var childProvider = new YouTubeDownloadProvider();
                childProvider.RunWorkerCompleted += (sender, args) =>
                {
                    if (args.Error == null && !args.Cancelled) channelVideos.Add((VideoInfo)args.Result);
                    // Signals before counting, with no cap at 99. For example, with 4 videos the
                    // third completion reports 75, and the last one reports 100 before the final
                    // report below.
                    if (!waitHandle.IsSet)
                    {
                        waitHandle.Signal();
                    }
                    int count = waitHandle.InitialCount - waitHandle.CurrentCount;
                    if (IsBusy)
                    {
                        try
                        {
                            ReportProgress((int)(count / (waitHandle.InitialCount / 100f)), channelInfo);
                        }
                        catch { }
                    }
                    gate.Release();
                };
                childProvider.ReceiveMediaInfo(YouTubeUrl.Parse("https://www.youtube.com/watch?v=" + videoId));
            }
            waitHandle.Wait();
            ReportProgress(100, channelInfo);
            // Videos come from the concurrent bag in no defined order.
            channelInfo.Videos = channelVideos.ToList();
            return channelInfo;
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // Every failure, including server errors and cancellation-free parse errors, discards
            // the page data and rebuilds the channel from the external endpoint.
            return HandleChannelWebFallback(url);
        }
    }

    /// <summary>
    /// Needs the channel id from the URL, so a handle-only URL throws at once. Metadata and the
    /// video URL list come from the external endpoint, the preview is raised, and every URL is
    /// loaded through child providers, five at a time. Any exception is logged and rethrown to
    /// OnDoWork.
    /// </summary>
    private ChannelInfo HandleChannelWebFallback(YouTubeUrl url)
    {
        Log.Debug("Executing Channel Fallback");
        string channelId = url.ChannelId;
        string fallbackVideosApi = string.Empty;
        string pageData = string.Empty;
        ChannelInfo channelInfo = new ChannelInfo() { SourceUrl = url, Id = url.ChannelHandle.NotNullOrEmpty() ? url.ChannelHandle : url.ChannelId };

        try
        {
            if (channelId.IsNullOrEmpty()) throw new TalviNiaException("Could not obtain the channel ID");
            fallbackVideosApi = string.Format(
                VPGetChannelVideosUrlPattern, channelId, Authorization.GenerateVP3Token());
            pageData = HttpClientEx.GetString(fallbackVideosApi);
            var channelData = JObject.Parse(pageData);
            YouTubeUser channel = new YouTubeUser();
            channel.Name = channelData["title"].Value<string>();
            channel.Thumbnail = new Thumbnail(channelData["thumbnailUrl"].Value<string>(), 0, 0);
            channel.Id = channelData["channelId"].Value<string>();
            channelInfo.Title = channelData["title"].Value<string>();
            channelInfo.Description = channelData["description"]?.Value<string>();
            channelInfo.Thumbnails.Add(new Thumbnail(channelData["thumbnailUrl"].Value<string>(), 0, 0));
            channelInfo.Owner = channel;
            var videoUrls = new List<string>();
            foreach (var video in channelData["videoUrls"])
            {
                var videoUrl = video["url"].Value<string>();
                // Entries with an empty url are skipped, so the countdown is sized only for URLs
                // actually loaded.
                if (videoUrl.NotNullOrEmpty()) videoUrls.Add(videoUrl);
            }

            RaisePreviewInfoEvent(channelInfo);
            CountdownEvent waitHandle = new CountdownEvent(videoUrls.Count);
            var gate = new SemaphoreSlim(MaxConcurrentParsers, MaxConcurrentParsers);
            var channelVideos = new ConcurrentBag<VideoInfo>();
            foreach (var videoUrl in videoUrls)
            {
                gate.Wait();
                if (CancellationPending) throw new OperationCanceledException();
                var childProvider = new YouTubeDownloadProvider();
                childProvider.RunWorkerCompleted += (sender, args) =>
                {
                    if (args.Error == null && !args.Cancelled) channelVideos.Add((VideoInfo)args.Result);
                    if (!waitHandle.IsSet)
                    {
                        waitHandle.Signal();
                    }
                    var count = waitHandle.InitialCount - waitHandle.CurrentCount;
                    if (IsBusy)
                    {
                        try
                        {
                            ReportProgress((int)(count / (waitHandle.InitialCount / 100f)), channelInfo);
                        }
                        catch { }
                    }
                    gate.Release();
                };
                childProvider.ReceiveMediaInfo(YouTubeUrl.Parse(videoUrl));
            }
            waitHandle.Wait();
            ReportProgress(100, channelInfo);
            channelInfo.Videos = channelVideos.ToList();
        }
        catch (Exception e)
        {
            Log.Error("HandleChannelFromWebFallback", e);
            throw;
        }
        return channelInfo;
    }
    /// <summary>
    /// Static lookup shared by every instance, keyed by itag number. Each entry is a VideoItag or
    /// AudioItag giving container, quality, dimensions and flags. ParseFmtObject, GetLinksFromM3U8
    /// and the web fallback build links from it. An itag not listed here is dropped, with a log
    /// entry on the player and manifest paths. Entries marked Ignore are dropped by ParseFmtObject
    /// only. Width or Height left unset keep the property's default value.
    /// </summary>
    public static readonly Dictionary<int, Itag> Itags = new Dictionary<int, Itag>
    {
        {
            5,
            new VideoItag
            {
                Format = VideoFormat.Flv,
                Quality = VideoQuality._240p,
                Width = 400,
                Height = 240
            }
        },
        {
            6,
            new VideoItag
            {
                Format = VideoFormat.Flv,
                Quality = VideoQuality._270p,
                Width = 450,
                Height = 270
            }
        },
        {
            18,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360
            }
        },
        {
            34,
            new VideoItag
            {
                Format = VideoFormat.Flv,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360
            }
        },
        {
            35,
            new VideoItag
            {
                Format = VideoFormat.Flv,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480
            }
        },
        {
            37,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080
            }
        },
        {
            38,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._3072p,
                Width = 4096,
                Height = 3072
            }
        },
        {
            43,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360
            }
        },
        {
            44,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480
            }
        },
        {
            45,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720
            }
        },
        {
            46,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080
            }
        },
        {
            59,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                Codec = "AVC"
            }
        },
        {
            78,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360
            }
        },
        {
            82,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360,
                Is3D = true
            }
        },
        {
            83,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                Is3D = true
            }
        },
        {
            84,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720,
                Is3D = true
            }
        },
        {
            85,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080,
                Is3D = true
            }
        },
        {
            91,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._144p,
                Width = 256,
                Height = 144,
                IsLive = true
            }
        },
        {
            92,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._240p,
                Width = 426,
                Height = 240,
                IsLive = true
            }
        },
        {
            93,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360,
                IsLive = true
            }
        },
        {
            94,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsLive = true
            }
        },
        {
            95,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720,
                IsLive = true
            }
        },
        {
            96,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080,
                IsLive = true
            }
        },
        {
            100,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360,
                Is3D = true
            }
        },
        {
            101,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                Is3D = true
            }
        },
        {
            102,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720,
                Is3D = true
            }
        },
        {
            132,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._240p,
                Width = 426,
                Height = 240,
                IsLive = true
            }
        },
        {
            133,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._240p,
                Width = 426,
                Height = 240,
                IsDash = true
            }
        },
        {
            134,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360,
                IsDash = true
            }
        },
        {
            135,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true
            }
        },
        {
            136,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720,
                IsDash = true
            }
        },
        {
            137,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080,
                IsDash = true
            }
        },
        {
            138,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._2160p,
                IsDash = true
            }
        },
        {
            139,
            new AudioItag
            {
                Format = AudioFormat.M4A,
                Quality = AudioQuality._48kbps,
                Codec = "aac"
            }
        },
        {
            140,
            new AudioItag
            {
                Format = AudioFormat.M4A,
                Quality = AudioQuality._128kbps,
                Codec = "aac"
            }
        },
        {
            141,
            new AudioItag
            {
                Format = AudioFormat.M4A,
                Quality = AudioQuality._256kbps,
                Codec = "aac"
            }
        },
        {
            151,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._72p,
                Height = 72,
                IsLive = true
            }
        },
        {
            160,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._144p,
                Width = 256,
                Height = 144,
                IsDash = true
            }
        },
        {
            167,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360,
                IsDash = true,
                Codec = "VP8"
            }
        },
        {
            168,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true,
                Codec = "VP8"
            }
        },
        {
            169,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720,
                IsDash = true,
                Codec = "VP8"
            }
        },
        {
            170,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080,
                IsDash = true,
                Codec = "VP8"
            }
        },
        {
            171,
            new AudioItag
            {
                Format = AudioFormat.WebM,
                Quality = AudioQuality._128kbps
            }
        },
        {
            172,
            new AudioItag
            {
                Format = AudioFormat.WebM,
                Quality = AudioQuality._256kbps
            }
        },
        {
            212,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true,
                Codec = "h264"
            }
        },
        {
            218,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true,
                Codec = "VP8"
            }
        },
        {
            219,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true,
                Codec = "VP8"
            }
        },
        {
            230,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360,
                IsDash = true,
                IsLive = true
            }
        },
        {
            231,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true,
                IsLive = true
            }
        },
        {
            232,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720,
                IsDash = true,
                IsLive = true
            }
        },
        {
            233,
            new AudioItag
            {
                Format = AudioFormat.Mp3,
                Quality = AudioQuality._128kbps,
                IsLive = true
            }
        },
        {
            234,
            new AudioItag
            {
                Format = AudioFormat.Mp3,
                Quality = AudioQuality._128kbps,
                IsLive = true
            }
        },
        {
            242,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._240p,
                Width = 426,
                Height = 240,
                IsDash = true
            }
        },
        {
            243,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360,
                IsDash = true
            }
        },
        {
            244,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true
            }
        },
        {
            245,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true
            }
        },
        {
            246,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true
            }
        },
        {
            247,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720,
                IsDash = true
            }
        },
        {
            248,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080,
                IsDash = true
            }
        },
        {
            249,
            new AudioItag
            {
                Format = AudioFormat.WebM,
                Quality = AudioQuality._50kbps,
                Codec = "opus"
            }
        },
        {
            250,
            new AudioItag
            {
                Format = AudioFormat.WebM,
                Quality = AudioQuality._70kbps,
                Codec = "opus"
            }
        },
        {
            251,
            new AudioItag
            {
                Format = AudioFormat.WebM,
                Quality = AudioQuality._160kbps,
                Codec = "opus"
            }
        },
        {
            256,
            new AudioItag
            {
                Format = AudioFormat.M4A,
                Quality = AudioQuality._192kbps,
                Codec = "aac"
            }
        },
        {
            258,
            new AudioItag
            {
                Format = AudioFormat.M4A,
                Quality = AudioQuality._384kbps,
                Codec = "aac"
            }
        },
        {
            264,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1440p,
                Width = 2560,
                Height = 1440,
                IsDash = true
            }
        },
        {
            266,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._2160p,
                Width = 3840,
                Height = 2160,
                IsDash = true,
                Codec = "h264"
            }
        },
        {
            270,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080,
                IsDash = true,
                IsLive = true
            }
        },
        {
            271,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._1440p,
                Width = 2560,
                Height = 1440,
                IsDash = true
            }
        },
        {
            272,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._2160p,
                Width = 3840,
                Height = 2160,
                IsDash = true
            }
        },
        {
            278,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._144p,
                Width = 256,
                Height = 144,
                IsDash = true,
                Codec = "VP9"
            }
        },
        {
            298,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._720p60fps,
                Width = 1280,
                Height = 720,
                IsDash = true,
                Codec = "h264"
            }
        },
        {
            299,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1080p60fps,
                Width = 1920,
                Height = 1080,
                IsDash = true,
                Codec = "h264"
            }
        },
        {
            300,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720,
                IsLive = true
            }
        },
        {
            301,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080,
                IsLive = true
            }
        },
        {
            302,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._720p60fps,
                Width = 1280,
                Height = 720,
                IsDash = true,
                Codec = "VP9"
            }
        },
        {
            303,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._1080p60fps,
                Width = 1920,
                Height = 1080,
                IsDash = true,
                Codec = "VP9"
            }
        },
        {
            308,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._1440p60fps,
                Height = 1440,
                IsDash = true,
                Codec = "VP9"
            }
        },
        {
            313,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._2160p,
                Width = 3840,
                Height = 2160,
                IsDash = true,
                Codec = "VP9"
            }
        },
        {
            315,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._2160p60fps,
                Height = 2160,
                IsDash = true,
                Codec = "VP9"
            }
        },
        {
            325,
            new AudioItag
            {
                Format = AudioFormat.M4A,
                Codec = "dtse"
            }
        },
        {
            327,
            new AudioItag
            {
                Format = AudioFormat.M4A,
                Quality = AudioQuality._256kbps,
                Codec = "AAC"
            }
        },
        {
            328,
            new AudioItag
            {
                Format = AudioFormat.M4A,
                Codec = "ec-3"
            }
        },
        {
            330,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._144p60fps,
                Width = 256,
                Height = 144,
                IsDash = true,
                IsHdr = true,
                Codec = "VP9"
            }
        },
        {
            331,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._240p60fps,
                Width = 426,
                Height = 240,
                IsDash = true,
                IsHdr = true,
                Codec = "VP9"
            }
        },
        {
            332,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._360p60fps,
                Width = 640,
                Height = 360,
                IsDash = true,
                IsHdr = true,
                Codec = "VP9"
            }
        },
        {
            333,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._480p60fps,
                Width = 854,
                Height = 480,
                IsDash = true,
                IsHdr = true,
                Codec = "VP9"
            }
        },
        {
            334,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._720p60fps,
                Width = 1280,
                Height = 720,
                IsDash = true,
                IsHdr = true,
                Codec = "VP9"
            }
        },
        {
            335,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._1080p60fps,
                Width = 1920,
                Height = 1080,
                IsDash = true,
                IsHdr = true,
                Codec = "VP9"
            }
        },
        {
            336,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._1440p60fps,
                Width = 2560,
                Height = 1440,
                IsDash = true,
                IsHdr = true,
                Codec = "VP9"
            }
        },
        {
            337,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._2160p60fps,
                Width = 3840,
                Height = 2160,
                IsDash = true,
                IsHdr = true,
                Codec = "VP9"
            }
        },
        {
            338,
            new AudioItag
            {
                Format = AudioFormat.WebM,
                Quality = AudioQuality._320kbps,
                Codec = "opus"
            }
        },
        {
            339,
            new AudioItag
            {
                Format = AudioFormat.WebM,
                Quality = AudioQuality._256kbps,
                Codec = "vorbis"
            }
        },
        {
            394,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._144p,
                Width = 256,
                Height = 144,
                IsDash = true,
                Codec = "AV1",
                Ignore = true
            }
        },
        {
            395,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._240p,
                Width = 426,
                Height = 240,
                IsDash = true,
                Codec = "AV1",
                Ignore = true
            }
        },
        {
            396,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._360p,
                Width = 640,
                Height = 360,
                IsDash = true,
                Codec = "AV1",
                Ignore = true
            }
        },
        {
            397,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._480p,
                Width = 854,
                Height = 480,
                IsDash = true,
                Codec = "AV1",
                Ignore = true
            }
        },
        {
            398,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._720p,
                Width = 1280,
                Height = 720,
                IsDash = true,
                Codec = "AV1",
                Ignore = true
            }
        },
        {
            399,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1080p,
                Width = 1920,
                Height = 1080,
                IsDash = true,
                Codec = "AV1",
                Ignore = true
            }
        },
        {
            400,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1440p,
                Width = 2560,
                Height = 1440,
                IsDash = true,
                Codec = "AV1",
                Ignore = true
            }
        },
        {
            401,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._2160p,
                Width = 3840,
                Height = 2160,
                IsDash = true,
                Codec = "AV1"
            }
        },
        {
            402,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._4320p,
                Width = 7680,
                Height = 4320,
                IsDash = true,
                Codec = "AV1"
            }
        },
        {
            571,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._4320p,
                Width = 7680,
                Height = 4320,
                IsDash = true,
                Codec = "AV1"
            }
        },
        {
            597,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._144p,
                Width = 256,
                Height = 144,
                IsDash = true,
                Codec = "avc1"
            }
        },
        {
            598,
            new VideoItag
            {
                Format = VideoFormat.WebM,
                Quality = VideoQuality._144p,
                Width = 256,
                Height = 144,
                IsDash = true,
                Codec = "VP9"
            }
        },
        {
            599,
            new AudioItag
            {
                Format = AudioFormat.M4A,
                Quality = AudioQuality._32kbps,
                Codec = "AAC"
            }
        },
        {
            600,
            new AudioItag
            {
                Format = AudioFormat.WebM,
                Quality = AudioQuality._32kbps,
                Codec = "opus"
            }
        },
        {
            694,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._144p60fps,
                Width = 256,
                Height = 144,
                IsDash = true,
                IsHdr = true,
                Codec = "AV1"
            }
        },
        {
            695,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._240p60fps,
                Width = 426,
                Height = 240,
                IsDash = true,
                IsHdr = true,
                Codec = "AV1"
            }
        },
        {
            696,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._360p60fps,
                Width = 640,
                Height = 360,
                IsDash = true,
                IsHdr = true,
                Codec = "AV1"
            }
        },
        {
            697,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._480p60fps,
                Width = 854,
                Height = 480,
                IsDash = true,
                IsHdr = true,
                Codec = "AV1"
            }
        },
        {
            698,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._720p60fps,
                Width = 1280,
                Height = 720,
                IsDash = true,
                IsHdr = true,
                Codec = "AV1"
            }
        },
        {
            699,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1080p60fps,
                Width = 1920,
                Height = 1080,
                IsDash = true,
                IsHdr = true,
                Codec = "AV1"
            }
        },
        {
            700,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._1440p60fps,
                Width = 2560,
                Height = 1440,
                IsDash = true,
                IsHdr = true,
                Codec = "AV1"
            }
        },
        {
            701,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._2160p60fps,
                Width = 3840,
                Height = 2160,
                IsDash = true,
                IsHdr = true,
                Codec = "AV1"
            }
        },
        {
            702,
            new VideoItag
            {
                Format = VideoFormat.Mp4,
                Quality = VideoQuality._4320p60fps,
                Width = 7680,
                Height = 4320,
                IsDash = true,
                IsHdr = true,
                Codec = "AV1"
            }
        }
    };
}
