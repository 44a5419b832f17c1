/*
 * Picks one stream from a list of media links: a video link at or under a wanted quality,
 * optionally in one format, or an audio link chosen by format order, itag, audio track and
 * quality. Every method first keeps one link kind and sorts it by StreamQuality, highest first, so
 * the first match found is the best one that fits. The video pickers return null when nothing
 * fits, but both audio pickers throw InvalidOperationException instead. IsSelectedTrackAudio is
 * the track test they share.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rennonex
{
    public static class MediaLinkExtensions
    {
        /// <summary>
        /// Returns the highest-quality link of the format that does not exceed preferredQuality.
        /// For example, with links at 1080p, 720p and 480p and 720p preferred, the result is 720p.
        /// With only 1080p present, the result is null.
        /// </summary>
        public static VideoLink GetVideoLink(this List<MediaLink> links, VideoFormat format,
            VideoQuality preferredQuality)
        {
            return links
                .Where(link => link.IsVideoLink)
                .Cast<VideoLink>()
                .OrderByDescending(link => link.StreamQuality)
                .FirstOrDefault(link => link.Format == format && link.StreamQuality <= preferredQuality);
        }

        /// <summary>
        /// Same rule as the overload above, but any video format qualifies.
        /// </summary>
        internal static VideoLink GetVideoLink(this List<MediaLink> links, VideoQuality preferredQuality)
        {
            return links
                .Where(link => link.IsVideoLink)
                .Cast<VideoLink>()
                .OrderByDescending(link => link.StreamQuality)
                .FirstOrDefault(link => link.StreamQuality <= preferredQuality);
        }

        /// <summary>
        /// Tries looser and looser rules and returns at the first hit. First, the best non-adaptive
        /// link in the first preferred format that has one. Next, per format, the chosen itag on
        /// the chosen track, or else the best link on the track with default tracks first. Then,
        /// only if no link matches the track at all, the best default-track link per format. After
        /// that, the chosen itag in any format, and finally the best audio link of any kind. It
        /// throws only when there is no audio link at all.
        /// </summary>
        internal static AudioLink GetAudioLink(this List<MediaLink> links, IList<AudioFormat> preferredFormats,
            string selectedAudioItag, string selectedAudioTrackId)
        {
            var audioLinks = links
                .Where(l => l.IsAudioLink)
                .Cast<AudioLink>()
                .OrderByDescending(l => l.StreamQuality)
                .ToList();

            // A null or non-numeric itag leaves hasValidItag false, which skips every itag rule
            // below.
            var hasValidItag = int.TryParse(selectedAudioItag, out var selectedItag);

            foreach (var preferredFormat in preferredFormats)
            {
                var link = audioLinks.Where(l => !l.IsFromAdaptiveMap)
                    .FirstOrDefault(l => l.Format == preferredFormat);
                if (link is not null)
                    return link;
            }

            foreach (var preferredFormat in preferredFormats)
            {
                AudioLink link = null;

                if (hasValidItag)
                    link = audioLinks.FirstOrDefault(x =>
                        x.Itag == selectedItag && x.Format == preferredFormat &&
                        IsSelectedTrackAudio(selectedAudioTrackId, x.AudioTrackId));

                // OrderByDescending on a bool puts default tracks first. Because the sort is
                // stable, the quality order from above still holds within each group.
                link ??= audioLinks.OrderByDescending(l => l.IsDefaultTrack).FirstOrDefault(l =>
                    l.Format == preferredFormat && IsSelectedTrackAudio(selectedAudioTrackId, l.AudioTrackId));

                if (link is not null)
                    return link;
            }

            // When some link carries the selected track, the next pass stops at once, so no other
            // track gets picked just for its format.
            var hasAnyMatchingTrackId = audioLinks.Any(l => IsSelectedTrackAudio(selectedAudioTrackId, l.AudioTrackId));

            foreach (var preferredFormat in preferredFormats)
            {
                if (hasAnyMatchingTrackId)
                    break;

                var link = audioLinks.OrderByDescending(l => l.IsDefaultTrack)
                    .FirstOrDefault(l => l.Format == preferredFormat);
                if (link is not null)
                    return link;
            }

            if (hasValidItag)
            {
                var link = audioLinks.FirstOrDefault(x => x.Itag == selectedItag && IsSelectedTrackAudio(selectedAudioTrackId, x.AudioTrackId));
                if (link is not null)
                    return link;
            }

            var firstLink = audioLinks.FirstOrDefault();

            if (firstLink is not null)
                return firstLink;

            throw new InvalidOperationException(
                "Could not found one of the following {" + string.Join(",", preferredFormats) +
                "} in the collection");
        }

        /// <summary>
        /// Returns the best link at or under preferredQuality on the selected track, trying
        /// non-adaptive links before all links. It throws when none qualifies and never returns
        /// null.
        /// </summary>
        internal static AudioLink GetAudioLink(this List<MediaLink> links, AudioQuality preferredQuality,
            string selectedAudioTrackId)
        {
            var audioLinks = links
                .Where(l => l.IsAudioLink)
                .Cast<AudioLink>()
                .OrderByDescending(l => l.StreamQuality)
                .ToList();

            var matchLink = audioLinks.Where(l => !l.IsFromAdaptiveMap).FirstOrDefault(l =>
                l.StreamQuality <= preferredQuality && IsSelectedTrackAudio(selectedAudioTrackId, l.AudioTrackId));
            if (matchLink is not null)
                return matchLink;

            var match = audioLinks.FirstOrDefault(l =>
                l.StreamQuality <= preferredQuality && IsSelectedTrackAudio(selectedAudioTrackId, l.AudioTrackId));
            if (match is not null)
                return match;

            throw new InvalidOperationException("Could not find a proper stream to download. Please report with the video link you tried to download.");
        }

        /// <summary>
        /// A null or empty id on either side counts as a match, so any link passes when no track is
        /// chosen or the link has no track id. Otherwise the two strings must be equal by ordinal
        /// comparison.
        /// </summary>
        private static bool IsSelectedTrackAudio(string selectedAudioTrackId, string audioTrackId)
        {
            if (string.IsNullOrEmpty(selectedAudioTrackId) || string.IsNullOrEmpty(audioTrackId))
                return true;

            return audioTrackId == selectedAudioTrackId;
        }
    }
}
