/*
 * Models one video or audio download, from the choice of stream to the finished file. Construct
 * turns a request into a link, an optional conversion profile, a size and a list of subtitles.
 * CreateFileName then sets FileName, which SetupDownload reads before it builds the file,
 * multi-file or recording task; when a conversion follows, SetupDownload also moves the download
 * to a temp file. Start refreshes the stream URLs in PrepareDownload and runs the task, whose
 * finish event leads to merging, subtitle embedding, conversion or completion, and one conversion
 * can chain into another. The handlers share Status, Progress and FileName, and ToPreserved and
 * FromPreserved save and restore the whole state.
 */
using ElectronNET.API.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rennonex.Resources;

namespace Rennonex.Model
{
    public sealed class VideoDownload : Download
    {
        public MediaLink MediaLink { get; set; }
        public List<Subtitle> Subtitles { get; set; } = new List<Subtitle>();
        /// <summary>
        /// Extension used by CreateFileName: the conversion's target format when one is set,
        /// otherwise the link's own format.
        /// </summary>
        public override string FileType => ConversionProfile != null ? ConversionProfile.FormatName : MediaLink.MediaFormat;
        public DownloadTask DownloadTask { get; set; }
        public FfmpegWrapper ConversionTask { get; set; }
        /// <summary>
        /// Left out of JSON. When set, the parent also receives this item's state changes, errors,
        /// finishes and most conversion events.
        /// </summary>
        [JsonIgnore]
        public Download Parent { get; set; }
        /// <summary>
        /// Zero while no task exists yet, as before SetupDownload runs.
        /// </summary>
        public override double Rate => DownloadTask?.Rate ?? 0;

        public override MediaType MediaType => MediaType.Video;

        public VideoDownload()
        {

        }

        /// <summary>
        /// Restore path: FromPreserved must leave DownloadTask set, since its events are wired
        /// right after. SetupDownload is not called here.
        /// </summary>
        public VideoDownload(IPreserved preserved)
        {
            FromPreserved(preserved);

            DownloadTask.DownloadProgress += OnDownloadProgress;
            DownloadTask.DownloadFinished += OnDownloadFinished;
            DownloadTask.DownloadError += OnDownloadError;
            DownloadTask.DownloadStatusChanged += OnDownloadStatusChanged;
        }

        /// <summary>
        /// Chooses a stream and a conversion from downloadRequest.Action, attaches a separate audio
        /// stream to DASH video, sums the size and keeps only the requested subtitles. The request
        /// object itself may change, because the MP4 path can switch its Action to DownloadWebM.
        /// </summary>
        public static VideoDownload Construct(VideoInfo videoInfo, RequestNewDownloadObject downloadRequest, Download parent = null)
        {
            MediaLink mediaLink = null;
            FfmpegConversionProfile conversionProfile = null;
            long size = 0;

            switch (downloadRequest.Action)
            {
                case DesiredAction.DownloadMp4:
                    mediaLink = videoInfo.Links.GetVideoLink(VideoFormat.Mp4, downloadRequest.VideoQuality);
                    mediaLink.AudioTrackId = downloadRequest.AudioTrackId;

                    // A lower quality than requested means no MP4 exists at that quality. For
                    // example, a 1080p request against MP4 streams that top out at 720p enters
                    // this branch.
                    if (mediaLink.As<VideoLink>().StreamQuality < downloadRequest.VideoQuality)
                    {
                        // Items with a parent follow the saved LongConversionAction setting, while
                        // a standalone download goes straight to WebM.
                        var choice = parent != null ? (LongConversionOptions)Configuration.GetValue<int>("LongConversionAction") : LongConversionOptions.UseWebm;

                        if (choice == LongConversionOptions.Unset)
                        {
                            // Blocks on .Result until the user answers. Response is the index of
                            // the clicked button, and the switch below compares it with
                            // LongConversionOptions values.
                            var messageBoxResult = ElectronNET.API.Electron.Dialog.ShowMessageBoxAsync(new MessageBoxOptions(Strings.ThereWillBeLongConversionIssue)
                            {
                                Buttons = new[] { Strings.Ok1, Strings.SwitchToWebM, Strings.GoBack },
                                CancelId = (int)LongConversionOptions.GoBack,
                                CheckboxLabel = Strings.RememberMyChoice,
                                Title = "Rennonex",
                                Type = MessageBoxType.info
                            }).Result;

                            // Only Ok and UseWebm replace choice; any other answer, such as
                            // GoBack, leaves it Unset.
                            switch (messageBoxResult.Response)
                            {
                                case (int)LongConversionOptions.Ok: choice = LongConversionOptions.Ok; break;
                                case (int)LongConversionOptions.UseWebm: choice = LongConversionOptions.UseWebm; break;
                            }

                            // The choice is stored whether or not the box is ticked. The tick
                            // decides whether the key stays in IgnoredProperties and which flag
                            // SetValue receives.
                            if (messageBoxResult.CheckboxChecked) Configuration.IgnoredProperties.Remove("LongConversionAction");
                            else Configuration.IgnoredProperties.Add("LongConversionAction");

                            Configuration.SetValue("LongConversionAction", choice, messageBoxResult.CheckboxChecked);
                        }

                        switch (choice)
                        {
                            // Reached when the dialog was dismissed; the exception ends
                            // construction of this item.
                            case LongConversionOptions.Unset:
                                throw new IgnoreMeException();
                            case LongConversionOptions.Ok:
                                // Ok means taking WebM at the requested quality and converting it
                                // to MP4 at that frame height. If there is no WebM, the
                                // lower-quality MP4 stays and is not converted.
                                var webm =  videoInfo.Links.GetVideoLink(VideoFormat.WebM, downloadRequest.VideoQuality);
                                if (webm != null)
                                {
                                    mediaLink = webm;
                                    conversionProfile = new Mp4ConversionProfile()
                                    {
                                        VideoScale = downloadRequest.VideoQuality.GetFrameHeight()
                                    };
                                }
                                break;
                            case LongConversionOptions.UseWebm:
                                // Rewrites the request and starts over through the DownloadWebM
                                // case.
                                downloadRequest.Action = DesiredAction.DownloadWebM;
                                return Construct(videoInfo, downloadRequest, parent);
                        }
                    }

                    break;
                case DesiredAction.DownloadWebM:
                    // Uses native WebM if there is any. Otherwise it takes MP4 at or under the
                    // quality and converts it to WebM at the requested frame height.
                    mediaLink = videoInfo.Links.GetVideoLink(VideoFormat.WebM, downloadRequest.VideoQuality);
                    
                    if (mediaLink == null)
                    {
                        mediaLink = videoInfo.Links.GetVideoLink(VideoFormat.Mp4, downloadRequest.VideoQuality);
                        mediaLink.AudioTrackId = downloadRequest.AudioTrackId;

                        conversionProfile = new WebmConversionProfile()
                        {
                            VideoScale = downloadRequest.VideoQuality.GetFrameHeight()
                        };
                    }
                    else
                    {
                        mediaLink.AudioTrackId = downloadRequest.AudioTrackId;
                    }

                    break;
                case DesiredAction.ExtractAac:
                    // The AudioQuality value is cast straight to the bitrate given to the
                    // conversion.
                    conversionProfile = new AacConversionProfile()
                    {
                        AudioBitRate = (int)downloadRequest.AudioQuality
                    };

                    try
                    {
                        // AAC and Vorbis prefer a 360p video stream as the audio source, WebM
                        // before MP4. They fall back to an audio-only stream only when neither
                        // exists.
                        mediaLink = videoInfo.Links.GetVideoLink(VideoFormat.WebM, VideoQuality._360p) ?? videoInfo.Links.GetVideoLink(VideoFormat.Mp4, VideoQuality._360p);

                        if (mediaLink is not null)
                        {
                            mediaLink.AudioTrackId = downloadRequest.AudioTrackId;
                            mediaLink.As<VideoLink>().Width = 0;
                            mediaLink.As<VideoLink>().Height = 0;
                        }
                        else
                            mediaLink = videoInfo.Links.GetAudioLink(downloadRequest.AudioQuality, downloadRequest.AudioTrackId);
                    }
                    catch (InvalidOperationException)
                    {
                        // GetAudioLink throws InvalidOperationException when no audio stream fits,
                        // and this retries with a 360p MP4 stream.
                        mediaLink = videoInfo.Links.GetVideoLink(VideoFormat.Mp4, VideoQuality._360p);

                        mediaLink.As<VideoLink>().Width = 0;
                        mediaLink.As<VideoLink>().Height = 0;
                    }

                    break;
                case DesiredAction.ExtractMp3:
                    conversionProfile = new Mp3ConversionProfile()
                    {
                        AudioBitRate = (int)downloadRequest.AudioQuality
                    };

                    try
                    {
                        // MP3 reverses that order: an audio-only stream at or under the quality
                        // and on the requested track comes first, with 360p video as the fallback.
                        mediaLink = videoInfo.Links.GetAudioLink(downloadRequest.AudioQuality, downloadRequest.AudioTrackId);

                        if (mediaLink is null)
                        {
                            mediaLink = videoInfo.Links.GetVideoLink(VideoFormat.WebM, VideoQuality._360p) ?? videoInfo.Links.GetVideoLink(VideoFormat.Mp4, VideoQuality._360p);
                            mediaLink.AudioTrackId = downloadRequest.AudioTrackId;

                            mediaLink.As<VideoLink>().Width = 0;
                            mediaLink.As<VideoLink>().Height = 0;
                        }
                        else
                        {
                            mediaLink.AudioTrackId = downloadRequest.AudioTrackId;
                        }   
                    }
                    catch (InvalidOperationException)
                    {
                        mediaLink = videoInfo.Links.GetVideoLink(VideoFormat.Mp4, VideoQuality._360p);

                        mediaLink.As<VideoLink>().Width = 0;
                        mediaLink.As<VideoLink>().Height = 0;
                    }

                    break;
                case DesiredAction.ExtractVorbis:
                    conversionProfile = new VorbisConversionProfile()
                    {
                        AudioBitRate = (int)downloadRequest.AudioQuality
                    };

                    try
                    {
                        mediaLink = videoInfo.Links.GetVideoLink(VideoFormat.WebM, VideoQuality._360p) ?? videoInfo.Links.GetVideoLink(VideoFormat.Mp4, VideoQuality._360p);

                        if (mediaLink is not null)
                        {
                            mediaLink.AudioTrackId = downloadRequest.AudioTrackId;
                            mediaLink.As<VideoLink>().Width = 0;
                            mediaLink.As<VideoLink>().Height = 0;
                        }
                        else
                            mediaLink = videoInfo.Links.GetAudioLink(downloadRequest.AudioQuality, downloadRequest.AudioTrackId);
                    }
                    catch (InvalidOperationException)
                    {
                        mediaLink = videoInfo.Links.GetVideoLink(VideoFormat.Mp4, VideoQuality._360p);

                        mediaLink.As<VideoLink>().Width = 0;
                        mediaLink.As<VideoLink>().Height = 0;
                    }

                    break;
                case DesiredAction.DownloadAndConvertToAvi:
                    // AVI takes the best video of any format at or under the quality and always
                    // converts.
                    mediaLink = videoInfo.Links.GetVideoLink(downloadRequest.VideoQuality);
                    conversionProfile = new AviConversionProfile()
                    {
                        VideoScale = downloadRequest.VideoQuality.GetFrameHeight()
                    };
                    break;
            }

            // DASH video carries no audio, so an audio stream is picked from the preferred audio
            // formats for this video format, plus the requested itag and track. The size then
            // covers both parts.
            if (mediaLink is VideoLink link && link.IsDash)
            {
                link.AudioLink = videoInfo.Links.GetAudioLink(link.Format.GetPreferredAudioFormats(), downloadRequest.AudioTrackItag, downloadRequest.AudioTrackId);

                size = link.GetTotalSize();
            }
            else
            {
                size = mediaLink.Size;
            }

            // Gets a fresh Id and the current time; FileName is not set here.
            var download = new VideoDownload
            {
                Id = Guid.NewGuid(),
                MediaInfo = videoInfo,
                MediaLink = mediaLink,
                ConversionProfile = conversionProfile,
                Name = videoInfo.Title,
                Size = size,
                Timestamp = DateTime.Now,
                Parent = parent
            };

            // Keeps only subtitles whose Id is in SubtitleIds; an empty list leaves none.
            download.Subtitles = videoInfo.Subtitles.Where(subtitle => downloadRequest.SubtitleIds.Contains(subtitle.Id)).ToList();

            return download;
        }

        /// <summary>
        /// Builds FileName from the folder, then Name, a dot and FileType, with invalid characters
        /// removed from the name part. An empty folder falls back to the audio or video folder
        /// setting. For example, Name "Clip" with FileType "mp4" gives Clip.mp4 inside that folder.
        /// </summary>
        public void CreateFileName(string folder, bool isAudio = false)
        {
            if (string.IsNullOrEmpty(folder))
                folder = isAudio ? Configuration.GetValue<string>("AudioDownloadFolder") : Configuration.GetValue<string>("VideoDownloadFolder");

            FileName = System.IO.Path.Combine(folder, FileSystem.RemoveInvalidFileNameCharacters(Name + "." + FileType));
        }

        /// <summary>
        /// Needs CreateFileName first. When a conversion follows, the chosen FileName becomes the
        /// profile's output, and the download goes to a temp file in the link's format, which the
        /// profile reads and then deletes. OutputFileName must be taken before FileName is
        /// overwritten.
        /// </summary>
        internal void SetupDownload()
        {
            if (ConversionProfile != null)
            {
                ConversionProfile.OutputFileName = FileName;

                FileName = FileSystem.GetTempFileName(MediaLink.MediaFormat);
                ConversionProfile.Input = new List<string> { FileName };
                ConversionProfile.DeleteInput = true;
            }


            // Non-live DASH with audio downloads two temp files, video at index 0 and audio at
            // index 1. PrepareDownload and the merge both rely on that order.
            if (MediaLink is VideoLink link && link.IsDash && !MediaLink.IsLive)
            {
                if (link.AudioLink != null)
                {
                    var tasks = new List<FileDownloadTask>
                    {
                        new (link.Url, FileSystem.GetTempFileName(link.MediaFormat, Configuration.GetValue<string>("VideoDownloadFolder"))),
                        new (link.AudioLink.Url, FileSystem.GetTempFileName(link.AudioLink.MediaFormat, Configuration.GetValue<string>("VideoDownloadFolder")))
                    };

                    DownloadTask = new MultifileDownloadTask(tasks);
                }
                else
                {
                    // DASH video without an audio link is fetched as a single file.
                    DownloadTask = new FileDownloadTask(MediaLink.Url, FileName);
                }
            }
            else if (MediaLink.IsLive)
            {
                // Live DASH records both URLs, video first; PrepareDownload later refreshes only
                // Urls[0].
                if (MediaLink is VideoLink videoLink &&  videoLink.IsDash)
                {
                    DownloadTask = new StreamRecordingTask(new List<string>() { videoLink.Url, videoLink.AudioLink.Url }, FileName);
                }
                else
                {
                    DownloadTask = new StreamRecordingTask(MediaLink.Url, FileName);
                }
            }
            else
            {
                DownloadTask = new FileDownloadTask(MediaLink.Url, FileName);
            }

            DownloadTask.DownloadProgress += OnDownloadProgress;
            DownloadTask.DownloadFinished += OnDownloadFinished;
            DownloadTask.DownloadError += OnDownloadError;
            DownloadTask.DownloadStatusChanged += OnDownloadStatusChanged;
        }

        /// <summary>
        /// Sets Preparing, waits one second, then asks UpdateLink for fresh URLs by itag. Each
        /// returned line is split at '|'; when its first part contains an itag, the trimmed second
        /// part becomes that stream's URL. A null result keeps the old URLs. The fresh values are
        /// then copied into the task, free space is checked, and subtitles start downloading in the
        /// background.
        /// </summary>
        private void PrepareDownload()
        {
            Status = DownloadStatus.Preparing;

            // Becomes the audio itag for a video with separate audio, or the link's own itag for
            // an audio link. It stays zero for a video without audio. The task's audio part, or
            // the single-file task, receives it.
            var itag = 0;

            Thread.Sleep(1000);

            if (MediaLink.IsVideoLink)
            {
                var audioLink = MediaLink.As<VideoLink>().AudioLink;

                if (audioLink != null)
                {
                    itag = audioLink.Itag;

                    var links = MediaLink.UpdateLink(SourceUrl, MediaLink.Itag, audioLink.Itag);

                    if (links != null)
                    {
                        foreach (var link in links)
                        {
                            var parts = link.Split('|');

                            // Matching is by substring of the first part, and the video itag is
                            // checked before the audio itag.
                            if (parts[0].Contains(MediaLink.Itag.ToString()))
                            {
                                MediaLink.Url = parts[1].Trim(' ', '\n', '\r');
                            }
                            else if (parts[0].Contains(audioLink.Itag.ToString()))
                            {
                                audioLink.Url = parts[1].Trim(' ', '\n', '\r');
                            }
                        }
                    }
                }
                else if (audioLink == null)
                {
                    var links = MediaLink.UpdateLink(SourceUrl, MediaLink.Itag, null);

                    if (links != null)
                    {
                        foreach (var link in links)
                        {
                            var parts = link.Split('|');

                            if (parts[0].Contains(MediaLink.Itag.ToString()))
                            {
                                MediaLink.Url = parts[1].Trim(' ', '\n', '\r');
                            }
                        }
                    }
                }

            }
            else if (MediaLink.IsAudioLink)
            {
                itag = MediaLink.Itag;

                var links = MediaLink.UpdateLink(SourceUrl, null, MediaLink.Itag);

                if (links != null)
                {
                    foreach (var link in links)
                    {
                        var parts = link.Split('|');

                        if (parts[0].Contains(MediaLink.Itag.ToString()))
                        {
                            MediaLink.Url = parts[1].Trim(' ', '\n', '\r');
                        }
                    }
                }
            }
            else
            {
                var videoLink = MediaLink.As<VideoLink>();
                var audioLink = videoLink.AudioLink;

                itag = MediaLink.Itag;

                if (MediaLink.IsVideoLink && audioLink != null)
                {
                    audioLink.UpdateLink(SourceUrl);
                }
            }

            // Index 0 gets the video URL and itag. Index 1 gets the audio URL, the audio itag and
            // the video link's AudioTrackId, matching the order built in SetupDownload.
            if (DownloadTask is MultifileDownloadTask task)
            {
                var videoLink = MediaLink.As<VideoLink>();

                task.Downloads[0].Url = videoLink.Url;
                task.Downloads[1].Url = videoLink.AudioLink.Url;
                task.Downloads[0].SourceUrl = SourceUrl;
                task.Downloads[1].SourceUrl = SourceUrl;
                task.Downloads[0].Itag = MediaLink.Itag;
                task.Downloads[1].Itag = itag;
                task.Downloads[1].AudioTrackId = videoLink.AudioTrackId;
            }
            else if (DownloadTask is FileDownloadTask fileTask)
            {
                fileTask.Url = MediaLink.Url;
                fileTask.SourceUrl = SourceUrl;
                fileTask.Itag = itag;
                fileTask.AudioTrackId = MediaLink.AudioTrackId;
            }
            else if (DownloadTask is StreamRecordingTask recordingTask)
            {
                recordingTask.Urls[0] = MediaLink.Url;
            }

            // Checks the room needed for MediaLink.Size at FileName before the task starts.
            FileSystem.AssertFreeSpace(MediaLink.Size, FileName);

            // Subtitles are fetched on a pool thread that is not awaited, named after the final
            // output file and embedded or not per the EmbedSubtitles setting. Start goes on with
            // the task meanwhile.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool embedSubtitles = Configuration.GetValue<bool>("EmbedSubtitles");
                foreach (var subtitle in Subtitles)
                {
                    subtitle.Download(GetOutputFileName(), embedSubtitles);
                }
            });
        }

        /// <summary>
        /// A download already in Converting status skips fetching and reruns ConversionProfile
        /// alone. Any other status prepares and starts the download task.
        /// </summary>
        public override void Start()
        {
            if (Status != DownloadStatus.Converting)
            {
                PrepareDownload();
                DownloadTask.Start();
            }
            else
            {
                ConversionTask = new FfmpegWrapper(ConversionProfile);

                ConversionTask.ConversionProgress += OnConversionProgress;
                ConversionTask.ConversionEnded += OnConversionEnded;

                ConversionTask.Convert();
            }
        }

        /// <summary>
        /// Acts only in the states that have a running task or conversion; in any other state
        /// nothing happens.
        /// </summary>
        public override void Stop()
        {
            if (Status == DownloadStatus.Downloading || Status == DownloadStatus.Recording) DownloadTask.Stop();
            if (Status == DownloadStatus.Converting || Status == DownloadStatus.Merging) ConversionTask.Cancel();
        }


        public override void Pause()
        {
            if (Status == DownloadStatus.Downloading) DownloadTask.Pause();

            // there is no 'proper' pausing in HTTP, so whatever was downloaded will be deleted
            // and the stream will be started over from the beginning
            if (Status == DownloadStatus.Recording) DownloadTask.Stop();

            // A queued item has no task running, so only its status changes.
            if (Status == DownloadStatus.Queued) Status = DownloadStatus.Paused;
        }

        /// <summary>
        /// During a conversion FileName points at the temp download, so the profile's output is the
        /// path the user gets.
        /// </summary>
        public string GetOutputFileName()
        {
            return ConversionProfile != null ? ConversionProfile.OutputFileName : FileName;
        }

        /// <summary>
        /// Mirrors the task status, except Completed, which OnDownloadFinished or OnConversionEnded
        /// sets once all steps are done. Error, Paused and Canceled also refresh the queue unless
        /// the parent is itself pausing. The parent hears of every change.
        /// </summary>
        private void OnDownloadStatusChanged(object sender, DownloadStatus status)
        {
            Log.Trace($"VideoDownload [{Id}] OnDownloadStatusChanged ({status})");

            switch (status)
            {
                case DownloadStatus.Completed: break;
                case DownloadStatus.Error:
                case DownloadStatus.Paused:
                case DownloadStatus.Canceled:
                    Status = status;

                    if (Parent?.Status == DownloadStatus.Pausing)
                    {
                        break;
                    }

                    DownloadManager.Queue.Update();
                    break;
                default:
                    Status = status;
                    break;
            }

            Parent?.OnItemDownloadStateChanged(this, status);
        }

        /// <summary>
        /// Marks the item as failed, tells the parent and shows a tray notice; the queue is not
        /// updated here.
        /// </summary>
        private void OnDownloadError(object sender, Exception error)
        {
            Log.Trace($"VideoDownload [{Id}] OnDownloadError ({error.Message})");

            Status = DownloadStatus.Error;

            Parent?.OnItemDownloadError(this, error);

            TrayHelper.ShowTrayNotification(string.Format(Strings.TrayNotificationDownloadError, Name));
        }

        /// <summary>
        /// Picks the next step. A multi-file task is merged, a single file with embedded subtitles
        /// is remuxed, and a file that needs conversion is converted; only otherwise is the item
        /// completed here. The parent is told of the finish in every case, even while a conversion
        /// is still ahead.
        /// </summary>
        private void OnDownloadFinished(object sender, EventArgs e)
        {
            Log.Trace($"VideoDownload [{Id}] OnDownloadFinished ({Status})");

            Progress = 100;

            if (sender is MultifileDownloadTask task)
            {
                // The merge writes to FileName, which is the temp file when a conversion follows;
                // OnConversionEnded then runs that conversion on it.
                var profile = new MergeConversionProfile
                {
                    Input = task.Downloads.Select(d => d.FileName).ToList(),
                    OutputFileName = FileName,
                    ConversionProfile = ConversionProfile,
                    DeleteInput = true,
                    Subtitles = Subtitles.Where(subtitle => subtitle.Embedded).ToList()
                };

                ConversionTask = new FfmpegWrapper(profile);

                ConversionTask.ConversionProgress += OnConversionProgress;
                ConversionTask.ConversionEnded += OnConversionEnded;

                if (Parent != null)
                {
                    ConversionTask.ConversionProgress += Parent.OnItemConversionProgress;
                    ConversionTask.ConversionEnded += Parent.OnItemConversionEnded;
                }

                ConversionTask.Convert();
            }
            else if (Subtitles.Any(subtitle => subtitle.Embedded))
            {
                // FFmpeg cannot write over its own input, so the file is first copied to a temp
                // name beside it. The copy is then merged back into FileName and deleted
                // afterwards.
                var tempFileName = FileSystem.GetTempFileName(System.IO.Path.GetExtension(FileName).TrimStart('.'), System.IO.Path.GetDirectoryName(FileName));

                System.IO.File.Copy(FileName, tempFileName);

                var profile = new MergeConversionProfile
                {
                    Input = new List<string> { tempFileName },
                    OutputFileName = FileName,
                    ConversionProfile = ConversionProfile,
                    DeleteInput = true,
                    Subtitles = Subtitles.Where(subtitle => subtitle.Embedded).ToList()
                };

                ConversionTask = new FfmpegWrapper(profile);

                ConversionTask.ConversionProgress += OnConversionProgress;
                ConversionTask.ConversionEnded += OnConversionEnded;

                ConversionTask.Convert();
            }
            else if (ConversionProfile != null)
            {
                ConversionTask = new FfmpegWrapper(ConversionProfile);

                ConversionTask.ConversionProgress += OnConversionProgress;
                ConversionTask.ConversionEnded += OnConversionEnded;

                if (Parent != null)
                {
                    ConversionTask.ConversionProgress += Parent.OnItemConversionProgress;
                    ConversionTask.ConversionEnded += Parent.OnItemConversionEnded;
                }

                ConversionTask.Convert();
            }
            else
            {
                Status = DownloadStatus.Completed;

                Timestamp = DateTime.Now;

                // Resets the daily counters when the stored timestamp is earlier than today's
                // midnight. Stored yesterday 23:00 with now today 10:00: today 00:00 > yesterday
                // 23:00, so both counters reset before the count becomes 1. Stored today 08:00: no
                // reset.
                if (DateTime.Now.Date > Configuration.GetValue<DateTime>("DownloadTimestamp"))
                {
                    Configuration.SetValue("VideosDownloaded", 0, false);
                    Configuration.SetValue("PlaylistsDownloaded", 0, false);
                }

                Configuration.SetValue("VideosDownloaded", Configuration.GetValue<int>("VideosDownloaded") + 1, false);
                Configuration.SetValue("DownloadTimestamp", DateTime.Now, true);

                if (Parent == null)
                {
                    TrayHelper.ShowTrayNotification(string.Format(Strings.TrayNotificationDownloadCompleted, Name));
                }

                DownloadManager.Queue.Update();
            }

            Parent?.OnItemDownloadFinished(this, e);
        }

        private void OnDownloadProgress(object sender, double e)
        {
            Log.Trace($"VideoDownload [{Id}] OnDownloadProgress {e:F2}%");
            Progress = e;

            // A recording has no known length up front, so Size follows what has been recorded so
            // far.
            if (sender is StreamRecordingTask task) Size = task.Length;
        }

        private void OnConversionProgress(object sender, double e)
        {
            Log.Trace($"VideoDownload [{Id}] OnConversionProgress {e:F2}%");
            var conversionProfile = ((FfmpegWrapper)sender).ConversionProfile;
            // Tells merging from converting by the profile type of the wrapper that reported.
            Status = conversionProfile is MergeConversionProfile ? DownloadStatus.Merging : DownloadStatus.Converting;
            Progress = e;
        }

        /// <summary>
        /// Ends a conversion step. Cancel and error set the status and refresh the queue. Success
        /// deletes flagged inputs, then either starts the conversion queued behind a merge or
        /// finishes the item.
        /// </summary>
        private void OnConversionEnded(object sender, ConversionEndedEventArgs args)
        {
            var profile = ((FfmpegWrapper)sender).ConversionProfile;

            if (args.IsCanceled)
            {
                Status = DownloadStatus.Canceled;
                DownloadManager.Queue.Update();
            }
            else if (args.Error != null)
            {
                Status = DownloadStatus.Error;
                TrayHelper.ShowTrayNotification(string.Format(Strings.TrayNotificationDownloadError, Name));
                DownloadManager.Queue.Update();
            }
            else
            {
                if (profile.DeleteInput)
                {
                    foreach (var input in profile.Input)
                        FileSystem.DeleteFile(input);
                }

                if (profile is MergeConversionProfile merge && merge.ConversionProfile != null)
                {
                    // The chained conversion reads the merge's output and deletes it when done.
                    // Its own OutputFileName is still the one SetupDownload set.
                    profile = merge.ConversionProfile;
                    profile.Input = new List<string> { merge.OutputFileName };
                    profile.DeleteInput = true;

                    ConversionTask = new FfmpegWrapper(profile);

                    ConversionTask.ConversionProgress += OnConversionProgress;
                    ConversionTask.ConversionEnded += OnConversionEnded;

                    if (Parent != null)
                    {
                        ConversionTask.ConversionProgress += Parent.OnItemConversionProgress;
                        ConversionTask.ConversionEnded += Parent.OnItemConversionEnded;
                    }

                    ConversionTask.Convert();
                }
                else
                {
                    // FileName moves from the temp name to the final output, so from here on it
                    // names the real file.
                    if (FileName != profile.OutputFileName)
                        FileName = profile.OutputFileName;

                    Progress = 100;
                    Status = DownloadStatus.Completed;

                    Timestamp = DateTime.Now;

                    // Same daily counter reset and increment as in OnDownloadFinished.
                    if (DateTime.Now.Date > Configuration.GetValue<DateTime>("DownloadTimestamp"))
                    {
                        Configuration.SetValue("VideosDownloaded", 0, false);
                        Configuration.SetValue("PlaylistsDownloaded", 0, false);
                    }

                    Configuration.SetValue("VideosDownloaded", Configuration.GetValue<int>("VideosDownloaded") + 1, false);
                    Configuration.SetValue("DownloadTimestamp", DateTime.Now, true);

                    if (Parent == null)
                    {
                        TrayHelper.ShowTrayNotification(string.Format(Strings.TrayNotificationDownloadCompleted, Name));
                    }

                    DownloadManager.Queue.Update();
                }
            }
        }

        /// <summary>
        /// Restores the saved state. Timestamp comes back from ticks, and the link type follows the
        /// preserved link's type. The source URL is pushed into the link and its audio link, and
        /// the task is rebuilt by its preserved subtype. The conversion profile is created by
        /// reflection from its saved type name in this assembly, then filled from its saved data.
        /// </summary>
        public override void FromPreserved(IPreserved preserved)
        {
            var p = (VideoDownloadPreserved)preserved;

            Id = p.Id;
            Name = p.Name;
            Status = p.Status;
            Size = p.Size;
            Timestamp = new DateTime(p.Timestamp);
            FileName = p.FileName;
            SourceUrl = p.SourceUrl;

            if (p.Subtitles != null)
                Subtitles.AddRange(p.Subtitles.Select(sp => new Subtitle(sp)));

            if (p.MediaLink is VideoLinkPreserved)
                MediaLink = new VideoLink(p.MediaLink);
            else
                MediaLink = new AudioLink(p.MediaLink);

            MediaLink.SourceUrl = p.SourceUrl;

            if (MediaLink is VideoLink link && link.AudioLink != null)
                link.AudioLink.SourceUrl = p.SourceUrl;

            if (p.DownloadTask is MultifileDownloadTaskPreserved)
                DownloadTask = new MultifileDownloadTask(p.DownloadTask);
            else if (p.DownloadTask is FileDownloadTaskPreserved)
                DownloadTask = new FileDownloadTask(p.DownloadTask);
            else if (p.DownloadTask is StreamRecordingTaskPreserved)
                DownloadTask = new StreamRecordingTask(p.DownloadTask);

            if (p.ConversionProfile != null)
            {
                var assembly = Assembly.GetExecutingAssembly();
                ConversionProfile = (FfmpegConversionProfile)Activator.CreateInstance(assembly.GetType(p.ConversionProfile.Type));
                ConversionProfile.FromPreserved(p.ConversionProfile);
            }
        }

        /// <summary>
        /// Counterpart of FromPreserved. Timestamp is stored as ticks, and Parent, ConversionTask
        /// and Rate are not saved. DownloadTask must already exist.
        /// </summary>
        public override IPreserved ToPreserved()
        {
            return new VideoDownloadPreserved
            {
                Id = Id,
                Name = Name,
                SourceUrl = SourceUrl,
                Status = Status,
                Size = Size,
                FileName = FileName,
                Timestamp = Timestamp.Ticks,
                MediaLink = MediaLink.ToPreserved(),
                DownloadTask = DownloadTask.ToPreserved(),
                Subtitles = Subtitles.Select(s => s.ToPreserved()).ToList(),
                ConversionProfile = ConversionProfile?.ToPreserved()
            };
        }
    }
}
