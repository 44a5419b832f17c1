/*
 * Holds one subtitle track that is fetched as timed XML and turned into SRT or WebVTT text by a
 * regex. Download stores the fetched text in Raw and, unless the track is embedded, writes an SRT
 * file beside the given file. GetFileName later renders Raw into a temp file, whose path Delete
 * removes. SubtitlePreserved carries the URL, language code, id and SRT path, so a track can be
 * rebuilt without Raw.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Rennonex
{
    public class SubtitlePreserved : IPreserved
    {
        public string Url { get; set; }
        public string LanguageCode { get; set; }
        public string Id { get; set; }
        public string SrtFilename { get; set; }
    }

    public class Subtitle(string url, string languageCode, string id) : IPreservable<SubtitlePreserved>
    {
        private string _fileName;

        public bool Embedded { get; set; }
        public string Id { get; private set; } = id;
        public string Url { get; private set; } = url;
        public string LanguageCode { get; private set; } = languageCode;
        public string LanguageName { get; set; }
        public string Raw { get; private set; }
        public string SrtFilename { get; private set; }

        /// <summary>
        /// Wraps an existing SRT file; since SrtFilename is set, Download returns without fetching.
        /// </summary>
        public Subtitle(string srtFilename) : this(null, null, null)
        {
            SrtFilename = srtFilename;
        }

        public Subtitle(SubtitlePreserved preserved) : this(null, null, null)
        {
            FromPreserved(preserved);
        }

        public override string ToString()
        {
            return LanguageCode;
        }

        public void Download(string filename, bool embedded)
        {
            Embedded = embedded;

            // If the text was already fetched or a file already backs the track, only the Embedded
            // flag changes.
            if (Raw.NotNullOrEmpty() || SrtFilename.NotNullOrEmpty())
                return;

            // Failures, including XML with no cues, are logged rather than rethrown, so callers
            // get no exception.
            try
            {
                Raw = HttpClientEx.GetString(Url, "GET", string.Empty, null);

                if (!Embedded)
                {
                    var srtText = ConvertYouTubeXmlToSrtFormat(Raw);
                    // e.g. "clip.mp4" with language "de" gives "clip.de.srt".
                    SrtFilename = Path.ChangeExtension(filename, $"{LanguageCode}.srt");
                    File.WriteAllText(SrtFilename, srtText, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Subtitle {LanguageCode} could not be downloaded: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Needs Raw from Download. Each "srt" or "vtt" call writes a new temp file and replaces
        /// _fileName; any other extension just returns the previous path, which may be null.
        /// </summary>
        public string GetFileName(string extension)
        {
            extension = extension.ToLowerInvariant();

            if (extension == "srt")
            {
                var srtText = ConvertYouTubeXmlToSrtFormat(Raw);
                _fileName = FileSystem.GetTempFileName(extension);
                File.WriteAllText(_fileName, srtText, Encoding.UTF8);
            }

            if (extension == "vtt")
            {
                var vttText = ConvertXmlToVttSubtitles(Raw);
                _fileName = FileSystem.GetTempFileName(extension);
                File.WriteAllText(_fileName, vttText, Encoding.UTF8);
            }

            return _fileName;
        }

        public void Delete()
        {
            // Removes only the file from the most recent GetFileName call.
            FileSystem.DeleteFile(_fileName);
            _fileName = null;
        }

        private string ConvertYouTubeXmlToSrtFormat(string ytSubtitles)
        {
            // Each <p t="start" d="length"> element becomes one cue, with both numbers in
            // milliseconds; Singleline lets the text span lines. e.g. t="61500" d="2000" gives
            // 00:01:01,500 --> 00:01:03,500.
            var re = new Regex("<p\\st=\"(?<timestamp>\\d+)\"\\sd=\"(?<duration>\\d+)\".*?>(?<text>.*?)</p>", RegexOptions.Singleline);
            var matches = re.Matches(ytSubtitles);

            if (matches.Count == 0)
                throw new Exception("Failed to extract subtitles");

            var sb = new StringBuilder(matches.Count * 50);

            for (var i = 0; i < matches.Count; i++)
            {
                var m = matches[i];
                var text = m.Groups["text"].Value.StripHtmlTags().UnescapeHtmlEntities();

                // Cues are numbered from 1.
                sb.AppendLine((i + 1).ToString());

                TimeSpan begin = new(0, 0, 0, 0, m.Groups["timestamp"].Value.ToInt32());
                TimeSpan duration = new(0, 0, 0, 0, m.Groups["duration"].Value.ToInt32());
                sb.AppendLine($"{begin:hh\\:mm\\:ss\\,fff} --> {begin + duration:hh\\:mm\\:ss\\,fff}");
                sb.AppendLine(text);
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private string ConvertXmlToVttSubtitles(string ytSubtitles)
        {
            // Same parsing as the SRT path, but the output starts with a WebVTT header naming the
            // language and uses a period before the milliseconds.
            var re = new Regex("<p\\st=\"(?<timestamp>\\d+)\"\\sd=\"(?<duration>\\d+)\".*?>(?<text>.*?)</p>", RegexOptions.Singleline);
            var matches = re.Matches(ytSubtitles);

            if (matches.Count == 0)
                throw new Exception("Failed to extract subtitles");

            var sb = new StringBuilder(matches.Count * 50);
            sb.Append("WEBVTT\nKind: subtitles\n");
            sb.Append($"Language: {LanguageCode}\n\n");

            for (var i = 0; i < matches.Count; i++)
            {
                var m = matches[i];
                var text = m.Groups["text"].Value.StripHtmlTags().UnescapeHtmlEntities();

                sb.AppendLine((i + 1).ToString());

                TimeSpan begin = new(0, 0, 0, 0, m.Groups["timestamp"].Value.ToInt32());
                TimeSpan duration = new(0, 0, 0, 0, m.Groups["duration"].Value.ToInt32());
                sb.AppendLine($"{begin:hh\\:mm\\:ss\\.fff} --> {begin + duration:hh\\:mm\\:ss\\.fff}");
                sb.AppendLine(text);
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Raw, LanguageName and Embedded are not restored, so a rebuilt track relies on
        /// SrtFilename or has to be downloaded again.
        /// </summary>
        public void FromPreserved(SubtitlePreserved preserved)
        {
            Url = preserved.Url;
            LanguageCode = preserved.LanguageCode;
            SrtFilename = preserved.SrtFilename;
            Id = preserved.Id;
        }

        public SubtitlePreserved ToPreserved()
        {
            return new SubtitlePreserved
            {
                Url = Url,
                LanguageCode = LanguageCode,
                Id = Id,
                SrtFilename = SrtFilename
            };
        }
    }
}
