/*
 * Builds and drives a download of a channel's selected videos as one group of child VideoDownload
 * items written into a single new folder. Construct picks the target folder, creates a unique
 * subfolder and adds one queued child per selected video. Progress, Rate and Size are recomputed
 * from the children on every read. Start and Pause change the group status before acting on the
 * children or the download manager, and FromPreserved and ToPreserved carry the group and its
 * children through a ChannelDownloadPreserved record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Rennonex.Resources;

namespace Rennonex.Model
{
    public sealed class ChannelDownload : Download
    {
        #region Fields

        #endregion

        #region Properties
        /// <summary>
        /// Plain mean of the children's progress, so items at 100 and 40 give 70; with no items the
        /// sum 0.0 is divided by 0 and the result is NaN.
        /// </summary>
        public override double Progress
        {
            get { return Items.Sum(i => i.Progress) / Items.Count; }
        }

        /// <summary>
        /// Only children whose IsActive is true contribute, so queued, paused or finished items add
        /// nothing to the combined rate.
        /// </summary>
        public override double Rate
        {
            get { return Items.Where(d => d.IsActive).Sum(d => d.Rate); }
        }

        public override MediaType MediaType => MediaType.Channel;

        public override long Size
        {
            get
            {
                return Items.Sum(d => d.Size);
            }
        }

        #endregion

        #region Constructors

        public ChannelDownload()
            : base()
        {

        }

        public ChannelDownload(IPreserved preserved)
            : this()
        {
            FromPreserved(preserved);
        }

        /// <summary>
        /// Only channel videos whose Id appears in downloadRequest.PlaylistItems become children,
        /// so the group can end up empty; the folder is created on disk during this call.
        /// </summary>
        public static ChannelDownload Construct(ChannelInfo channelInfo, RequestNewDownloadObject downloadRequest)
        {
            ChannelDownload download = new ChannelDownload()
            {
                Id = Guid.NewGuid(),
                MediaInfo = channelInfo,
                Name = channelInfo.Title,
                FileType = downloadRequest.Action.GetStringValue(),
                Timestamp = DateTime.Now
            };

            bool isAudio = (downloadRequest.Action == DesiredAction.ExtractMp3
                || downloadRequest.Action == DesiredAction.ExtractAac
                || downloadRequest.Action == DesiredAction.ExtractVorbis);

            // The default folder is written back into the request itself, so every
            // VideoDownload.Construct call below sees the same folder.
            if (downloadRequest.Folder.IsNullOrEmpty())
                downloadRequest.Folder = isAudio
                    ? Configuration.GetValue<string>("AudioDownloadFolder")
                    : Configuration.GetValue<string>("VideoDownloadFolder");

            string title = FileSystem.RemoveInvalidFileNameCharacters(download.Name);

            if (title.Length > 80)
                title = title.Substring(0, 80);

            string dir = Path.Combine(downloadRequest.Folder, title);

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            else
            {
                // When the folder already exists a numbered sibling is created instead; if the
                // helper returns 2, "Music\My Channel" becomes "Music\My Channel (2)".
                int index = FileSystem.GetIndexForDirectory(dir, 1);
                dir += $" ({index})";
                Directory.CreateDirectory(dir);
            }

            download.FileName = dir;
            VideoDownload videoDownload;
            int itemIndex = 0;
            foreach (VideoInfo video in channelInfo.Videos)
            {
                if (!downloadRequest.PlaylistItems.Contains(video.Id))
                    continue;

                videoDownload = VideoDownload.Construct(video, downloadRequest, download);
                videoDownload.CreateFileName(dir);

                // itemIndex advances only for selected videos, so the third selected video saved
                // as "clip.mp4" becomes "3. clip.mp4" even when unselected videos came between.
                if (Configuration.GetValue<bool>("EnumeratePlaylistItems"))
                    videoDownload.FileName = Path.Combine(dir, $"{++itemIndex}. {Path.GetFileName(videoDownload.FileName)}");

                videoDownload.Status = DownloadStatus.Queued;
                download.Items.Add(videoDownload);
            }

            return download;
        }

        #endregion

        #region Methods

        /// <summary>
        /// A queued group has no running children, so only its own status changes; otherwise it
        /// enters Pausing and asks every child to pause, and Download.OnItemDownloadStateChanged
        /// sets Paused once all children are Paused, Completed or Error.
        /// </summary>
        public override void Pause()
        {
            if (Status == DownloadStatus.Queued)
            {
                Status = DownloadStatus.Paused;
            }
            else
            {
                Status = DownloadStatus.Pausing;
                foreach (VideoDownload download in this.Items)
                {
                    download.Pause();
                }
            }
        }

        public override void Start()
        {
            // Read before PrepareDownload, because that call overwrites Status with Preparing and
            // the check below would then never see Paused.
            var paused = Status == DownloadStatus.Paused;
            PrepareDownload();
            if (paused)
            {
                IEnumerable<VideoDownload> downloads = from download in Items where (download.Status == DownloadStatus.Paused) select download;
                foreach (VideoDownload download in downloads)
                {
                    download.Status = DownloadStatus.Preparing;
                    DownloadManager.LaunchDownload(download);
                }
            }
            else
            {
                DownloadManager.Queue.Update();
            }
        }

        public override void Stop()
        {
        }

        /// <summary>
        /// Asks for the bytes still to fetch: a Size of 500 MB with 200 MB already downloaded needs
        /// 300 MB in the folder holding the first child's file. Items.First throws when the group
        /// has no items.
        /// </summary>
        private void PrepareDownload()
        {
            //Ensure available library space
            FileSystem.AssertFreeSpace(this.Size - GetBytesDownloaded(), Path.GetDirectoryName(Items.First().FileName));

            Status = DownloadStatus.Preparing;
        }

        private long GetBytesDownloaded()
        {
            return Items.Sum(vd => vd.DownloadTask?.BytesDownloaded ?? 0L);
        }

        #endregion

        #region IPreservable

        public override void FromPreserved(IPreserved preserved)
        {
            ChannelDownloadPreserved p = (ChannelDownloadPreserved)preserved;
            Id = p.Id;
            Name = p.Name;
            Status = p.Status;
            Timestamp = new DateTime(p.Timestamp);
            FileType = p.FileType;
            FileName = p.FileName;
            SourceUrl = p.SourceUrl;

            // Children are appended to the collection, and each gets this group as Parent;
            // MediaInfo stays null, so SourceUrl returns the restored value.
            foreach (VideoDownloadPreserved preservedVideoDownload in p.Items)
            {
                VideoDownload videoDownload = new VideoDownload(preservedVideoDownload)
                {
                    Parent = this
                };
                Items.Add(videoDownload);
            }
        }

        public override IPreserved ToPreserved()
        {
            return new ChannelDownloadPreserved
            {
                Id = this.Id,
                Name = this.Name,
                SourceUrl = SourceUrl,
                Status = this.Status,
                Timestamp = this.Timestamp.Ticks,
                FileType = this.FileType,
                FileName = this.FileName,
                Items = Items.Select(s => s.ToPreserved()).Cast<VideoDownloadPreserved>().ToList()
            };
        }
        #endregion
    }
}
