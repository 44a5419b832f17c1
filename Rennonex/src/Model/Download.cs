/*
 * Holds the state shared by playlist and channel groups and turns events from their child
 * VideoDownload items into the group's own status. Subclasses supply Start, Stop, Pause and the
 * preserve conversion, while the handlers here check the status of all children before moving the
 * group to Downloading, Paused, Converting, Error or Completed. On completion the handlers also
 * update the daily download counters in Configuration and show a tray notification.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Rennonex.Resources;

namespace Rennonex.Model
{
    /// <summary>
    /// Items starts as an empty collection in the constructor, and the handlers below treat an
    /// empty collection as all children matching, since All returns true on an empty sequence.
    /// </summary>
    public abstract class Download : IPreservable<IPreserved>
    {
        #region Fields
        private string _sourceUrl;
        #endregion

        #region Properties
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public abstract double Rate { get; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public abstract MediaType MediaType { get; }
        #endregion

        #region Constructors
        public Download()
        {
            this.Items = new ObservableCollection<VideoDownload>();
        }
        #endregion

        #region Methods
        public abstract void Start();

        public abstract void Stop();

        public abstract void Pause();
        #endregion

        public abstract void FromPreserved(IPreserved preserved);

        public abstract IPreserved ToPreserved();

        public Guid Id { get; set; }

        /// <summary>
        /// Excluded from JSON, and null after a restore from preserved data.
        /// </summary>
        [JsonIgnore]
        public MediaInfo MediaInfo { get; set; }

        public FfmpegConversionProfile ConversionProfile { get; set; }

        public string Name { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public DownloadStatus Status { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]

        public virtual long Size { get; set; }

        public virtual string FileType { get; set; }

        public virtual double Progress { get; set; }

        /// <summary>
        /// Paused, Pausing, Queued, Completed and Error count as inactive, so such items are left
        /// out of the group Rate.
        /// </summary>
        public bool IsActive => Status == DownloadStatus.Preparing
            || Status == DownloadStatus.Downloading
            || Status == DownloadStatus.Recording
            || Status == DownloadStatus.Merging
            || Status == DownloadStatus.Converting;

        public DateTime Timestamp { get; set; }

        public string SourceUrl
        {
            // A set MediaInfo wins over any value written through the setter, and the setter only
            // stores the fallback used when MediaInfo is null.
            get => MediaInfo != null ? MediaInfo.SourceUrl.Url : _sourceUrl;
            set => _sourceUrl = value;
        }

        public string FileName { get; set; }

        public ObservableCollection<VideoDownload> Items { get; set; }

        /// <summary>
        /// The group completes only when every child is Completed; a single child still running or
        /// failed leaves the group status unchanged.
        /// </summary>
        internal void OnItemDownloadFinished(object sender, EventArgs e)
        {
            if (Items.All(download => download.Status == DownloadStatus.Completed))
            {
                Status = DownloadStatus.Completed;
                Progress = 100;
                // Resets the counters when the stored timestamp falls before today's midnight: a
                // stamp of yesterday 23:00 triggers the reset, while today 10:00 does not, because
                // today's date at 00:00 is not later than it.
                if (System.DateTime.Now.Date > Configuration.GetValue<DateTime>("DownloadTimestamp"))
                {
                    Configuration.SetValue("VideosDownloaded", 0, false);
                    Configuration.SetValue("PlaylistsDownloaded", 0, false);
                }
                Configuration.SetValue("PlaylistsDownloaded", Configuration.GetValue<int>("PlaylistsDownloaded") + 1, false);
                Configuration.SetValue("DownloadTimestamp", System.DateTime.Now, true);

                TrayHelper.ShowTrayNotification(string.Format(
                    Strings.TrayNotificationDownloadCompleted, Name));
            }
        }

        /// <summary>
        /// The group turns to Error only after every child has stopped as Error, Paused or
        /// Completed, so a failure while siblings still run leaves the group status as it was.
        /// </summary>
        internal void OnItemDownloadError(object sender, Exception error)
        {
            if (!Items.All(download => (
                download.Status == DownloadStatus.Error
                || download.Status == DownloadStatus.Paused
                || download.Status == DownloadStatus.Completed)))
                return;
            Status = DownloadStatus.Error;
            TrayHelper.ShowTrayNotification(string.Format(
                Strings.TrayNotificationDownloadError, Name));
        }

        /// <summary>
        /// Any child reporting Downloading makes the group Downloading at once, while Paused is
        /// adopted only when no child is still working; other statuses are ignored here.
        /// </summary>
        internal void OnItemDownloadStateChanged(object sender, DownloadStatus status)
        {
            switch (status)
            {
                case DownloadStatus.Downloading:
                    Status = DownloadStatus.Downloading;
                    break;
                case DownloadStatus.Paused:
                    if (Items.All(download => (
                        download.Status == DownloadStatus.Paused
                        || download.Status == DownloadStatus.Completed
                        || download.Status == DownloadStatus.Error)))
                    {
                        Status = DownloadStatus.Paused;
                    }
                    break;
            }
        }

        /// <summary>
        /// The group shows Converting only while every child is converting.
        /// </summary>
        internal void OnItemConversionProgress(object sender, double e)
        {
            if (!Items.All(download => download.Status == DownloadStatus.Converting)) return;
            Status = DownloadStatus.Converting;
        }

        /// <summary>
        /// Waits until every child is Completed or Error; when any child failed, the error path
        /// runs, and its own check passes because all children have finished.
        /// </summary>
        internal void OnItemConversionEnded(object sender, ConversionEndedEventArgs args)
        {
            if (!Items.All(download => download.Status == DownloadStatus.Completed || download.Status == DownloadStatus.Error))
                return;

            if (Items.Any(download => download.Status == DownloadStatus.Error))
            {
                OnItemDownloadError(sender, args.Error);
                return;
            }

            Status = DownloadStatus.Completed;
            Progress = 100;

            if (DateTime.Now.Date > Configuration.GetValue<DateTime>("DownloadTimestamp"))
            {
                Configuration.SetValue("VideosDownloaded", 0, false);
                Configuration.SetValue("PlaylistsDownloaded", 0, false);
            }

            Configuration.SetValue("PlaylistsDownloaded", Configuration.GetValue<int>("PlaylistsDownloaded") + 1, false);
            Configuration.SetValue("DownloadTimestamp", DateTime.Now, true);

            TrayHelper.ShowTrayNotification(string.Format(
                Strings.TrayNotificationDownloadCompleted, Name));
        }

        public override string ToString()
        {
            return Name;
        }
    }

    #region Preserved
    /// <summary>
    /// Flat record used to save a playlist group: the timestamp is kept as ticks and each child as
    /// its own preserved record.
    /// </summary>
    public class PlaylistDownloadPreserved : IPreserved
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string SourceUrl { get; set; }
        public DownloadStatus Status { get; set; }
        public long Timestamp { get; set; }
        public string FileType { get; set; }
        public string FileName { get; set; }
        public System.Collections.Generic.List<VideoDownloadPreserved> Items { get; set; }
    }
    #endregion
}
