/*
 * Describes a stream tag as either a video or an audio variant. The base holds the shared size,
 * live and codec fields. IsVideoTag lets callers branch, and AsVideoTag or AsAudioTag lets them
 * downcast without type checks; the accessor for the other variant returns null.
 */
namespace Rennonex;

public abstract class Itag
{
    /// <summary>
    /// Sets whether this itag is no longer needed and should be ignored by the parsers
    /// </summary>
    public bool Ignore { get; set; }

    /// <summary>
    /// These fields are internal, so only code in this assembly sets or reads them.
    /// </summary>
    internal int Width;
    internal int Height;
    internal bool IsLive;
    internal string Codec;

    internal abstract bool IsVideoTag { get; }
    internal abstract VideoItag AsVideoTag { get; }
    internal abstract AudioItag AsAudioTag { get; }
}

public class VideoItag : Itag
{
    internal VideoQuality Quality;
    internal VideoFormat Format;
    internal bool IsDash;
    internal bool Is3D;
    internal bool IsHdr;

    internal override bool IsVideoTag => true;
    internal override VideoItag AsVideoTag => this;
    internal override AudioItag AsAudioTag => null;
}

public class AudioItag : Itag
{
    internal AudioQuality Quality;
    internal AudioFormat Format;

    internal override bool IsVideoTag => false;
    internal override VideoItag AsVideoTag => null;
    internal override AudioItag AsAudioTag => this;
}
