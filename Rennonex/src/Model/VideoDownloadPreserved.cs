/*
 * Stored form of a video download: identity, source, status, size, file name and timestamp, plus
 * the stored forms of its media link, download task, subtitles and conversion profile.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Rennonex.Model
{
    public class VideoDownloadPreserved : IPreserved
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string SourceUrl { get; set; }
        public DownloadStatus Status { get; set; }
        public long Size { get; set; }
        public string FileName { get; set; }
        public long Timestamp { get; set; }

        public IPreserved MediaLink { get; set; }
        public IPreserved DownloadTask { get; set; }
        public List<SubtitlePreserved> Subtitles { get; set; }
        public FfmpegConversionProfilePreserved ConversionProfile { get; set; }
    }
}
