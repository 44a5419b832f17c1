/*
 * Builds a video model from one yt-dlp JSON token. Scalar metadata and the owner are read
 * directly, and thumbnails without sizes are dropped. srv3 subtitle tracks are collected from the
 * manual subtitles and the English automatic captions, and each format becomes a MediaLink. The
 * first audio-only link then seeds a single default AudioTrack.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Rennonex
{
    public class VideoInfo : MediaInfo
    {
        public List<MediaLink> Links { get; set; } = [];
        public List<Subtitle> Subtitles { get; set; } = [];
        public List<AudioTrack> AudioTracks { get; set; } = [];
        public long ViewCount { get; set; }
        public override MediaType MediaType => MediaType.Video;
        public bool IsLive { get; set; }

        public override string ToString() => Title;

        public static VideoInfo FromYtdlpJson(JToken json)
        {
            var video = new VideoInfo();
            video.Id = json["id"].Value<string>();
            video.Title = json["title"].Value<string>();
            video.Description = json["description"].Value<string>();
            video.Duration = json["duration"].Value<int>();
            video.IsLive = json["is_live"].Value<bool>();
            video.ViewCount = json["view_count"].Value<long>();
            video.SourceUrl = YouTubeUrl.Parse(json["webpage_url"].Value<string>());

            video.Owner = YouTubeUser.FromYtdlpJson(json);

            // Entries missing width or height, or with empty values, are dropped before the int
            // conversions below; the ?. handles absent keys.
            var thumbnails = json["thumbnails"]
                .Where(x => !string.IsNullOrEmpty(x["width"]?.Value<string>()) && !string.IsNullOrEmpty(x["height"]?.Value<string>()))
                .ToList();

            video.Thumbnails.EnsureCapacity(thumbnails.Count);

            foreach (var thumbnail in thumbnails)
            {
                video.Thumbnails.Add(new Thumbnail(thumbnail["url"].Value<string>(),
                                                   thumbnail["width"].Value<int>(),
                                                   thumbnail["height"].Value<int>()));
            }

            var subtitlesToken = json["subtitles"];
            // The type test also covers a missing or null "subtitles" value, so a video without
            // subtitles just adds none.
            if (subtitlesToken?.Type == JTokenType.Object)
            {
                foreach (var subtitlePair in subtitlesToken.Children<JProperty>())
                {
                    var languageCode = subtitlePair.Name;
                    // Each language key maps to an array of format variants for that language.
                    var subtitles = (JArray)subtitlePair.Value;

                    foreach (var token in subtitles)
                    {
                        var ext = token["ext"].Value<string>();
                        // Only srv3 variants are kept, so a language without one adds no track;
                        // the language key serves as both the id and the language code.
                        if (ext != "srv3")
                            continue;

                        var subtitleUrl = token["url"].Value<string>();
                        var languageName = token["name"].Value<string>();

                        video.Subtitles.Add(new Subtitle(subtitleUrl, languageCode, languageCode)
                        {
                            LanguageName = languageName
                        });
                    }
                }
            }

            var autoSubtitlesToken = json["automatic_captions"];
            if (autoSubtitlesToken?.Type == JTokenType.Object)
            {
                if (autoSubtitlesToken is JObject autoSubtitlesObject)
                {
                    // Only the "en" automatic captions are used; other languages are ignored.
                    var enSubtitles = autoSubtitlesObject.Properties().FirstOrDefault(x => x.Name == "en");

                    if (enSubtitles is not null)
                    {
                        var subtitles = (JArray)enSubtitles.Value;
                        foreach (var token in subtitles)
                        {
                            var ext = token["ext"].Value<string>();
                            if (ext != "srv3")
                                continue;

                            var subtitleUrl = token["url"].Value<string>();
                            const string languageCode = "en";
                            // The suffix tells this track apart from a manual English track, which
                            // shares the code "en".
                            var languageName = token["name"].Value<string>() + " (auto-generated)";

                            video.Subtitles.Add(new Subtitle(subtitleUrl, languageCode, languageCode)
                            {
                                LanguageName = languageName
                            });
                        }
                    }
                }
            }

            var formats = json["formats"].ToList();
            video.Links.EnsureCapacity(formats.Count);

            foreach (var format in formats)
            {
                var link = MediaLink.FromYtdlpJson(format, video.SourceUrl.Url);
                // A null result means the format was not turned into a link, so it is skipped.
                if (link is null)
                    continue;

                // Every link that carries video is flagged as DASH here.
                if (link.IsVideoLink)
                    link.As<VideoLink>().IsDash = true;

                video.Links.Add(link);
            }

            // Takes the first link that has audio but no video; formats that carry both are not
            // considered.
            var audioLink = video.Links.FirstOrDefault(x => x.IsAudioLink && !x.IsVideoLink);
            if (audioLink is not null)
            {
                // It's hard to determine if we have multiple audio tracks, so we just fake it and create a Default one.
                AudioTrack defaultAudioTrack = new()
                {
                    Id = "en",
                    DisplayName = "Default Audio",
                    IsDefaultTrack = true,
                    Itag = audioLink.Itag,
                    VId = video.Id
                };
                // At most one track is added, using that link's itag and the video id.
                video.AudioTracks.Add(defaultAudioTrack);
            }

            return video;
        }
    }
}
