/*
 * Maps a video container format to the audio formats that should be paired with it, in order of
 * preference.
 */
using System;
using System.Collections.Generic;

namespace Rennonex;

public static class VideoFormatExtensions
{
    public static IList<AudioFormat> GetPreferredAudioFormats(this VideoFormat videoFormat)
    {
        switch (videoFormat)
        {
            case VideoFormat.Mp4:
                return new[] { AudioFormat.Mp4, AudioFormat.M4A };
            case VideoFormat.WebM:
                return new[] { AudioFormat.WebM };
            default:
                // Any format other than Mp4 or WebM has no listed audio, so callers get an
                // exception rather than an empty list.
                throw new System.NotSupportedException("Selected video stream does not have predefined audio data");
        }
    }
}
