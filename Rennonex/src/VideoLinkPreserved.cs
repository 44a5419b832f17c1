/*
 * Plain property bag that keeps a video link's URL, quality, format, expiry, itag, DASH flag,
 * signature values, audio track id and an optional nested audio link, so the link can be saved and
 * rebuilt.
 */
using System;
using Newtonsoft.Json;

namespace Rennonex
{
    public class VideoLinkPreserved : IPreserved
    {
        public string Url { get; set; }
        public VideoQuality Quality { get; set; }
        public VideoFormat Format { get; set; }
        public DateTime? Expire { get; set; }
        public int Itag { get; set; }
        public bool IsDash { get; set; }
        public bool IsVideoLink { get; set; }
        public string Nsig { get; set; }
        public string Signature { get; set; }
        public string AudioTrackId { get; set; }
        public AudioLinkPreserved AudioLink { get; set; }
    }
}
