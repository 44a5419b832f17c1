/*
 * Holds the properties shared by every kind of media item. Subclasses fix MediaType and may
 * override Title and Duration to derive them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Rennonex;

public abstract class MediaInfo
{
    /// <summary>
    /// The value is written to JSON even when it equals the enum's default.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
    public abstract MediaType MediaType { get; }

    public virtual string Title { get; set; }

    public YouTubeUrl SourceUrl { get; set; }

    public string Description { get; set; } = null;

    public DateTime PublishDate { get; set; }

    public virtual int Duration { get; set; }

    public string Id { get; set; }

    public YouTubeUser Owner { get; set; }

    public List<Thumbnail> Thumbnails { get; } = new List<Thumbnail>();
}
