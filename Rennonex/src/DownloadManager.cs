/*
 * Keeps the process-wide list of downloads and drives their lifecycle. The static constructor
 * restores saved downloads from a JSON file in the local application data folder, marks completed
 * entries whose files are gone, and restarts active video downloads. The Add methods check
 * free-tier quotas, build the download, make its name and file path unique and set it up, and
 * LaunchDownload then starts it or marks it queued against the Queue limit. Remove and Delete drop
 * entries and clean up files. HandleApplicationExit stops conversions and recordings and writes
 * the list back, and a change to MaxSimultaneousDownloads makes the Queue start waiting items.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Rennonex.Download.Engine;
using Rennonex.Model;
using Rennonex.Resources;

namespace Rennonex
{
	public static class DownloadManager
	{
		public static ObservableCollection<Model.Download> Downloads { get; private set; } = new ObservableCollection<Model.Download>();

		/// <summary>
		/// Lists each top-level download followed by its children, one level deep, so playlist P
		/// with videos a and b, then video v, gives P, a, b, v; it is lazy, so callers that change
		/// entries while walking it take a ToList snapshot first.
		/// </summary>
		public static IEnumerable<Model.Download> DownloadsFlatten => Downloads.SelectMany(d =>
		{
			var buffer = new List<Model.Download> { d };

			if (d.Items.Count > 0)
			{
				buffer.AddRange(d.Items);
			}

			return buffer;
		});

		static string? _downloadsFile;

		/// <summary>
		/// The path is built once and cached in _downloadsFile.
		/// </summary>
		private static string DownloadsFile =>
			_downloadsFile ?? (_downloadsFile = Path.Combine(Application.LocalApplicationDataFolder, ".downloads.data"));

		/// <summary>
		/// Zero turns the video quota check off; see CheckVideoQuota.
		/// </summary>
		public static int VideosDailyQuota { get; internal set; }

		public static int PlaylistsDailyQuota { get; internal set; }

		static DownloadManager()
		{
			// Restoring here means the list is already filled the first time any member of the
			// class is touched.
			RestoreDownloads();

			Configuration.PropertyChanged += OnConfigurationChanged;
		}

		private static void OnConfigurationChanged(object? sender, Download.Engine.PropertyChangedEventArgs e)
		{
			// A changed limit lets Queue.Update start Idle or Queued videos up to the new maximum.
			if (e.PropertyName == "MaxSimultaneousDownloads")
			{
				Queue.Update();
			}
		}

		public static VideoDownload AddNewVideoDownload(VideoInfo videoInfo, RequestNewDownloadObject downloadRequest)
		{
			// The quota is checked first, so an over-quota request throws before anything is built
			// or added.
			CheckVideoQuota();

			var download = VideoDownload.Construct(videoInfo, downloadRequest);

			EnsureDownloadUniqueName(download);

			// With no requested file name, the download builds its own from the folder, and the
			// audio flag is set for MP3, AAC or Vorbis extraction; otherwise the given name is
			// joined to the requested folder or to the configured VideoDownloadFolder.
			if (string.IsNullOrEmpty(downloadRequest.FileName))
			{
				var extractAudio = downloadRequest.Action is DesiredAction.ExtractMp3 or DesiredAction.ExtractAac ||
				                   downloadRequest.Action == DesiredAction.ExtractVorbis;

				download.CreateFileName(downloadRequest.Folder, extractAudio);
			}
			else
				download.FileName = Path.Combine(downloadRequest.Folder ?? Configuration.GetValue<string>("VideoDownloadFolder"), downloadRequest.FileName);

			// This must follow the naming above, because it may rewrite FileName with an index and
			// then reserves it.
			EnsureUniqueFileName(download);

			download.SetupDownload();

			Downloads.Add(download);

			return download;
		}

		public static PlaylistDownload AddNewPlaylistDownload(PlaylistInfo playlistInfo, RequestNewDownloadObject downloadRequest)
		{
			// The quota is measured by the number of requested playlist items.
			CheckPlaylistQuota(downloadRequest.PlaylistItems.Count);

			var download = PlaylistDownload.Construct(playlistInfo, downloadRequest);

			// The container is added before its items are processed, so DownloadsFlatten already
			// includes them while their file names are checked.
			Downloads.Add(download);

			foreach (var video in download.Items)
			{
				EnsureUniqueFileName(video);

				video.SetupDownload();
			}

			return download;
		}

		public static ChannelDownload AddNewChannelDownload(ChannelInfo channelInfo, RequestNewDownloadObject downloadRequest)
		{
			CheckPlaylistQuota(downloadRequest.PlaylistItems.Count);

			var download = ChannelDownload.Construct(channelInfo, downloadRequest);

			Downloads.Add(download);

			foreach (var video in download.Items)
			{
				EnsureUniqueFileName(video);

				video.SetupDownload();
			}

			return download;
		}

		public static void LaunchDownload(Model.Download? download)
		{
			// A null download is ignored; otherwise the download starts at once when under the
			// limit, or is only marked Queued so that Queue.Update starts it later.
			if (download == null)
				return;

			if (Queue.CanStart(download))
			{
				download.Start();
			}
			else
			{
				Queue.Enqueue(download);
			}
		}

		static void EnsureDownloadUniqueName(Model.Download download)
		{
			// A conflict is an entry with the same file type whose name, with any index stripped,
			// equals the new name; GetNameWithIndex then picks an indexed name from the
			// conflicting names.
			var conflicts = Downloads
				.Where(d => download.FileType == d.FileType && download.Name.Equals(FileSystem.GetNameWithoutIndex(d.Name)))
				.ToList();

			if (conflicts.Count > 0)
				download.Name = FileSystem.GetNameWithIndex(download.Name, conflicts.Select(d => d.Name).ToList());
		}

		static void EnsureUniqueFileName(VideoDownload download)
		{
			var directory = Path.GetDirectoryName(download.FileName);

			// The directory must exist, since Directory.GetFiles below reads it.
			FileSystem.EnsureDirectory(directory);

			var videos = DownloadsFlatten
				.Where(d => d is VideoDownload)
				.Cast<VideoDownload>()
				.ToList();

			// There is a clash when the target exists on disk or another tracked video already
			// uses it, where the target is the conversion output name when a profile is set; only
			// videos without a Parent are renamed, and the others just reserve their name.
			if ((File.Exists(download.FileName) ||
			    videos.Any(d => download.ConversionProfile != null
					? download.ConversionProfile.OutputFileName == d.FileName
					: download.FileName == d.FileName)) && download.Parent == null)
			{
				var sameNameVideos = videos
					.Where(d => download.FileType.Equals(d.FileType) &&
								FileSystem.GetNameWithoutIndex(download.Name).Equals(FileSystem.GetNameWithoutIndex(d.Name)))
					.ToList();

				// The base name is stripped of extension and index, and the candidates are disk
				// files in the folder with the same extension plus the paths of tracked videos
				// that share the type and base name.
				var filename = FileSystem.GetNameWithoutIndex(Path.GetFileNameWithoutExtension(download.FileName));

				var diskFilenames = Directory.GetFiles(directory!, "*." + download.FileType, SearchOption.TopDirectoryOnly);

				var reserved = sameNameVideos.Select(d => d.FileName);

				var existingFilenames = diskFilenames
					.Union(reserved)
					.ToList()
					.Select(Path.GetFileNameWithoutExtension)
					.ToList();

				// Only names with the same base count, and Distinct drops repeats left once
				// directories and extensions are removed.
				var conflicts = existingFilenames
					.Where(name => filename.Equals(FileSystem.GetNameWithoutIndex(name)))
					.Distinct()
					.ToList();

				filename = FileSystem.GetNameWithIndex(filename, conflicts);

				// The new path keeps the directory and uses FileType as the extension.
				download.FileName = Path.Combine(directory, filename + "." + download.FileType);

				FileSystem.ReserveFile(download.FileName);
			}
			else
			{
				FileSystem.ReserveFile(download.FileName);
			}
		}

		static void RestoreDownloads()
		{
			if (!File.Exists(DownloadsFile))
				return;

			var preservedDownloadsContent = File.ReadAllText(DownloadsFile);

			// TypeNameHandling.Auto reads type names stored in the JSON, so each IPreserved entry
			// comes back as its concrete preserved class.
			var serializerSettings = new JsonSerializerSettings
			{
				ContractResolver = new CamelCasePropertyNamesContractResolver(),
				TypeNameHandling = TypeNameHandling.Auto
			};

			var preservedDownloads = JsonConvert.DeserializeObject<List<IPreserved>>(preservedDownloadsContent, serializerSettings);

			if (preservedDownloads.IsEmpty())
				return;

			// A video record becomes a VideoDownload, a playlist record becomes a
			// PlaylistDownload, and any other record becomes a ChannelDownload.
			Downloads = new ObservableCollection<Model.Download>(preservedDownloads.Select(dp =>
			{
				if (dp is VideoDownloadPreserved)
					return (Model.Download)new VideoDownload(dp);

				return dp is PlaylistDownloadPreserved ? new PlaylistDownload(dp) : new ChannelDownload(dp);
			}));

			// Works on a snapshot while changing statuses, and marks completed entries whose file
			// or folder no longer exists as FileNotFound.
			foreach (var download in DownloadsFlatten.ToList())
			{
				if (download.Status == DownloadStatus.Completed && !FileSystem.FileOrDirectoryExists(download.FileName))
					download.Status = DownloadStatus.FileNotFound;
			}

			// Only video entries that were active when saved are restarted; containers are not
			// started themselves.
			var activeDownloads = DownloadsFlatten.Where(d => d is VideoDownload && d.IsActive).ToList();

			if (activeDownloads.IsEmpty())
				return;

			foreach (var download in activeDownloads)
			{
				// resume interrupted downloads
				download.Start();
			}
		}

		static void SaveDownloads()
		{
			try
			{
				FileSystem.EnsureDirectory(Application.LocalApplicationDataFolder);

				File.WriteAllText(DownloadsFile, Downloads.Select(d => d.ToPreserved()).ToJson());
			}
			catch (Exception ex)
			{
				// Failures are logged rather than thrown, so application exit continues.
				Log.Fatal(ex.Message, ex);
			}
		}

		static void EnsureConversionsTerminated()
		{
			foreach (var download in DownloadsFlatten)
			{
				// Converting or recording entries are stopped before the list is saved.
				if (download.Status is DownloadStatus.Converting or DownloadStatus.Recording)
					download.Stop();
			}
		}

		public static void HandleApplicationExit()
		{
			EnsureConversionsTerminated();

			if (Configuration.GetValue<bool>("ClearDownloads"))
				Downloads.Clear();

			SaveDownloads();
		}

		public static List<Model.Download> DownloadsToView()
		{
			// Builds the order active first, then other non-queued entries newest first by
			// Timestamp, then queued ones; only top-level entries are included.
			var view = new List<Model.Download>();
			var active = Downloads.Where(d => d.IsActive);
			view.AddRange(active);

			var files = Downloads.Where(d => !d.IsActive && d.Status != DownloadStatus.Queued)
				.OrderByDescending(d => d.Timestamp);

			view.AddRange(files);

			var queued = Downloads.Where(d => d.Status == DownloadStatus.Queued);
			view.AddRange(queued);

			return view;
		}

		static readonly object RemoveLocker = new();

		public static void Remove([NotNull] Model.Download download)
		{
			// The lock covers only the collection removal, and it is shared with Delete and
			// CancelConversion.
			lock (RemoveLocker)
			{
				Downloads.Remove(download);
			}

			// A removed child leaves its parent's Items, and if it was the last child the parent
			// itself goes through Remove, including its own cleanup.
			if (download is VideoDownload { Parent: { } } videoDownload)
			{
				if (videoDownload.Parent.Items.Count > 1)
					videoDownload.Parent.Items.Remove(videoDownload);
				else
					Remove(videoDownload.Parent);
			}

			// Files are cleaned only for statuses with work in progress or partial output; a
			// container processes its children, and an entry without children is treated as a
			// single VideoDownload.
			if (download.Status is DownloadStatus.Downloading or DownloadStatus.Paused or DownloadStatus.Recording
				or DownloadStatus.Error or DownloadStatus.Converting)
			{
				try
				{
					var items = download.Items.ToList();

					if (items.Count == 0)
						items.Add((VideoDownload)download);

					// The stopping and deleting run on the thread pool, so the caller does not
					// wait for them.
					ThreadPool.QueueUserWorkItem(state =>
					{
						var list = (List<VideoDownload>)state;

						foreach (var item in list)
						{
							// Converting items go through CancelConversion, and the rest of the
							// loop is skipped for them.
							if (item.Status == DownloadStatus.Converting)
							{
								CancelConversion(item);

								continue;
							}

							if (item.DownloadTask == null)
								continue;

							if (item.DownloadTask.IsWorking)
							{
								// A recording task is told to delete its output before it is
								// stopped.
								if (item.DownloadTask is StreamRecordingTask recordingTask)
									recordingTask.DeleteOutputFile = true;

								item.DownloadTask.Stop();
							}

							// The part files of a multifile task are deleted as well as the main
							// file.
							if (item.DownloadTask is MultifileDownloadTask multifileTask && multifileTask.Downloads != null)
							{
								foreach (var fileDownload in multifileTask.Downloads)
								{
									FileSystem.DeleteFile(fileDownload.FileName);
								}
							}

							FileSystem.DeleteFile(item.FileName);
						}

						// For a container, FileName is a folder, which is deleted only once it is
						// empty, to the trash when DeleteToTrash is set.
						if (download.Items.Count > 0 && FileSystem.IsFolderEmpty(download.FileName))
							FileSystem.DeleteFolder(download.FileName, Configuration.GetValue<bool>("DeleteToTrash"));
					}, items);
				}
				catch (Exception ex)
				{
					// This catches only errors raised while preparing and queueing the work, not
					// those inside the work item.
					Log.Error("DownloadManager.Remove => " + ex.Message);
				}
			}
		}

		public static void Delete([NotNull] Model.Download download)
		{
			lock (RemoveLocker)
			{
				Downloads.Remove(download);
			}

			bool useTrash = Configuration.GetValue<bool>("DeleteToTrash");

			// An entry with items is a container whose FileName is a folder, and the folder is
			// deleted whole.
			if (download.Items.Count > 0)
			{
				try
				{
					FileSystem.DeleteFolder(download.FileName, useTrash);
				}
				catch (Exception e)
				{
					Log.Error(e.Message, e);
				}
			}
			else
			{
				var videoDownload = (VideoDownload)download;

				// Removes the video file and its subtitle files, using the trash setting.
				FileSystem.DeleteFile(videoDownload.FileName, useTrash);

				foreach (var subtitle in videoDownload.Subtitles)
				{
					FileSystem.DeleteFile(subtitle.SrtFilename, useTrash);
				}

				if (videoDownload.DownloadTask is MultifileDownloadTask multifileTask && multifileTask.Downloads != null)
				{
					foreach (var fileDownload in multifileTask.Downloads)
					{
						FileSystem.DeleteFile(fileDownload.FileName);
					}
				}

				// Deleting the last child deletes the parent as well.
				if (videoDownload.Parent != null)
				{
					if (videoDownload.Parent.Items.Count > 1)
						videoDownload.Parent.Items.Remove(videoDownload);
					else
						Delete(videoDownload.Parent);
				}
			}
		}

		static void CancelConversion([NotNull] Model.Download download)
		{
			lock (RemoveLocker)
			{
				Downloads.Remove(download);
			}

			if (download is VideoDownload video)
				video.ConversionTask?.Cancel();
		}

		static void CheckVideoQuota()
		{
			// Skipped for a genuine license or an activated trial, and a quota of zero means
			// unlimited. The count is active or queued videos plus the VideosDownloaded counter,
			// so with a quota of 5, 2 active and 3 already downloaded, 5 ≥ 5 throws with
			// Data["quota"] = "video".
			if (LicenseFactory.LicenseHelper.IsGenuine || LicenseFactory.LicenseHelper.IsTrialActivated)
				return;

			if (VideosDailyQuota == 0)
				return;

			var activeDownloads = DownloadsFlatten
				.Where(d => d is VideoDownload && (d.IsActive || d.Status == DownloadStatus.Queued))
				.ToList();

			int count = activeDownloads.Count + Configuration.GetValue<int>("VideosDownloaded");

			if (count >= VideosDailyQuota)
			{
				var quotaError = new ApplicationException(string.Format(Strings.VideoDownloadQuotaExceeded, VideosDailyQuota));

				quotaError.Data.Add("quota", "video");

				throw quotaError;
			}
		}

		static void CheckPlaylistQuota(int playlistVideosCount)
		{
			if (LicenseFactory.LicenseHelper.IsGenuine || LicenseFactory.LicenseHelper.IsTrialActivated)
				return;

			if (PlaylistsDailyQuota == 0)
				return;

			// At or over the playlist quota the check always throws; below it, the check throws
			// only when this request alone reaches VideosDailyQuota, so with a quota of 5, five
			// items throw and four pass.
			if (Configuration.GetValue<int>("PlaylistsDownloaded") < PlaylistsDailyQuota)
			{
				if (VideosDailyQuota == 0)
					return;

				if (playlistVideosCount >= VideosDailyQuota)
				{
					var quotaError = new ApplicationException(string.Format(Strings.VideoDownloadQuotaExceededPlaylist, VideosDailyQuota, playlistVideosCount));

					quotaError.Data.Add("quota", "playlist");

					throw quotaError;
				}
			}
			else
			{
				var quotaError = new ApplicationException(string.Format(Strings.PlaylistDownloadQuotaExceeded, PlaylistsDailyQuota));

				quotaError.Data.Add("quota", "playlist");

				throw quotaError;
			}
		}

		public static class Queue
		{
			static readonly object Locker = new();

			/// <summary>
			/// Counts active video entries, including playlist children.
			/// </summary>
			public static int ActiveDownloads => DownloadsFlatten.Count(d => d is VideoDownload && d.IsActive);

			public static bool CanStart([NotNull] Model.Download download)
			{
				lock (Locker)
				{
					var activeDownloads = ActiveDownloads;

					var limit = Configuration.GetValue<int>("MaxSimultaneousDownloads");

					// True while fewer videos are active than MaxSimultaneousDownloads.
					return activeDownloads < limit;
				}
			}

			public static void Update()
			{
				lock (Locker)
				{
					var activeDownloads = ActiveDownloads;

					var limit = Configuration.GetValue<int>("MaxSimultaneousDownloads");

					// For example, with a limit of 3 and 1 active, the first two Idle or Queued
					// videos in flattened order start; zero or a negative value makes Take return
					// nothing.
					var available = limit - activeDownloads;

					var downloadsToStart =
						DownloadsFlatten.Where(d => d is VideoDownload && (d.Status == DownloadStatus.Idle || d.Status == DownloadStatus.Queued))
							.Take(available).ToList();

					foreach (var download in downloadsToStart)
					{
						Dequeue(download);
					}
				}
			}

			public static void Enqueue(Model.Download download)
			{
				// Only the status changes; there is no separate queue, and start order follows
				// DownloadsFlatten.
				download.Status = DownloadStatus.Queued;
			}

			public static void Dequeue(Model.Download download)
			{
				download.Start();
			}
		}
	}
}
