/*
 * Builds a playlist model from a yt-dlp style JSON token. It copies the scalar fields, reads the
 * owner from the same token and converts every thumbnail entry. Each item of "entries" becomes a
 * VideoInfo through VideoInfo.FromYtdlpJson. Duration is not stored but summed from those items.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Rennonex
{
    public class PlaylistInfo : MediaInfo
    {
        public List<VideoInfo> Items = [];
        public string ChannelTitle;
        public override MediaType MediaType => MediaType.Playlist;

        /// <summary>
        /// Computed on each read, so it follows any change to Items; e.g. items of 120 and 300 give
        /// 420, and an empty playlist gives 0.
        /// </summary>
        public override int Duration => Items.Sum(i => i.Duration);

        public override string ToString() => Title;

        public static PlaylistInfo FromYtdlpJson(JToken json)
        {
            var playlist = new PlaylistInfo();
            playlist.Id = json["id"].Value<string>();
            playlist.Title = json["title"].Value<string>();
            playlist.Description = json["description"].Value<string>();
            playlist.SourceUrl = YouTubeUrl.Parse(json["webpage_url"].Value<string>());
            playlist.ChannelTitle = json["channel"].Value<string>();

            playlist.Owner = YouTubeUser.FromYtdlpJson(json);

            var thumbnails = json["thumbnails"].ToList();
            playlist.Thumbnails.EnsureCapacity(thumbnails.Count);

            foreach (var thumbnail in thumbnails)
            {
                playlist.Thumbnails.Add(new Thumbnail(thumbnail["url"].Value<string>(),
                    thumbnail["width"].Value<int>(), thumbnail["height"].Value<int>()));
            }

            // Entries are appended in JSON order, after anything already in Items.
            var entries = json["entries"].ToList();
            playlist.Items.EnsureCapacity(entries.Count);

            foreach (var entry in entries)
            {
                playlist.Items.Add(VideoInfo.FromYtdlpJson(entry));
            }

            return playlist;
        }
    }
}
