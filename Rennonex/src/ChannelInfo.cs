/*
 * Builds a channel description from a yt-dlp JSON object. FromYtdlpJson reads the channel's id,
 * description, URL, follower count and owner, then turns each "thumbnails" item into a Thumbnail
 * and each "entries" item into a VideoInfo through VideoInfo.FromYtdlpJson. The channel's title
 * comes from its owner's name, and its duration is derived from its videos, so both follow
 * whatever Owner and Videos hold.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Rennonex;

public class ChannelInfo : MediaInfo
{
    public override MediaType MediaType => MediaType.Channel;

    public override string Title => Owner?.Name;

    public string Subscribers { get; set; }

    public List<VideoInfo> Videos = new();

    /// <summary>
    /// This is summed on every read. For example, videos of 120 and 300 give 420, and an empty list
    /// gives 0.
    /// </summary>
    public override int Duration => Videos.Sum(i => i.Duration);

    public override string ToString()
    {
        return Title;
    }

    public static ChannelInfo FromYtdlpJson(JToken json)
    {
        var result = new ChannelInfo
        {
            Id = json["channel_id"].Value<string>(),
            Title = json["channel"].Value<string>(),
            Description = json["description"].Value<string>(),
            SourceUrl = YouTubeUrl.Parse(json["channel_url"].Value<string>()),
            Subscribers = json["channel_follower_count"].Value<int>().ToString(),
            Owner = YouTubeUser.FromYtdlpJson(json),
        };

        var thumbs = json["thumbnails"].ToList();
        result.Thumbnails.EnsureCapacity(thumbs.Count);
        foreach (var thumb in thumbs)
        {
            result.Thumbnails.Add(
                new Thumbnail(
                    thumb["url"].Value<string>(),
                    thumb["width"].Value<int>(),
                    thumb["height"].Value<int>()
                )
            );
        }

        var videos = json["entries"].ToList();
        result.Videos.EnsureCapacity(videos.Count);
        foreach (var video in videos)
        {
            result.Videos.Add(VideoInfo.FromYtdlpJson(video));
        }

        return result;
    }
}
