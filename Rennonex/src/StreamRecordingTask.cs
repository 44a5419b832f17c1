/*
 * Start runs Record on a thread-pool task, which runs one ffmpeg process copying the input streams
 * into the output file. The process reports its size and time through a callback, and these feed
 * Length, Duration and the rate. Record alone decides the final status and raises the finished,
 * error or status events once the process ends. Stop asks the process to quit, then blocks until
 * Record has returned, so those events have fired by the time Stop returns. Each Start makes a new
 * process and task.
 */
using Rennonex.Download.Engine;

namespace Rennonex
{
	/// <summary>
	/// Records a live stream (one URL, or a video and an audio URL) into FileName with ffmpeg until Stop,
	/// which closes the file so that it plays; with DeleteOutputFile set, Stop deletes it instead.
	/// </summary>
	public class StreamRecordingTask : DownloadTask
	{
		private readonly object _sync = new();
		private readonly RateMeter _rateMeter = new();
		private FfmpegProcess _process;
		/// <summary>
		/// Running while not completed; before the first Start it is null, which makes IsWorking
		/// false.
		/// </summary>
		private Task _work;

		public StreamRecordingTask(string url, string fileName)
			: this(new List<string> { url }, fileName)
		{
		}

		public StreamRecordingTask(List<string> urls, string fileName)
		{
			Urls = urls;
			FileName = fileName;
		}

		public StreamRecordingTask(IPreserved preserved) => FromPreserved(preserved);

		public List<string> Urls { get; private set; }
		public TimeSpan Duration { get; private set; }
		public bool DeleteOutputFile { get; set; }
		public string FileName { get; private set; }
		public override double Progress { get; protected set; }
		/// <summary>
		/// The recorded size stands for both length and bytes done, and with no known end Eta is 0.
		/// </summary>
		public override long BytesDownloaded => Length;
		public override long Length { get; protected set; }
		public override double Rate => IsWorking ? _rateMeter.Measure(Length) : 0;
		public override double Eta => 0;
		public override bool IsWorking => _work is { IsCompleted: false };

		public override void Start()
		{
			lock (_sync)
			{
				if (IsWorking)
					return;

				// Counters restart on every Start, and the task is created inside the lock so that
				// a concurrent Start sees IsWorking.
				Length = 0;
				Duration = TimeSpan.Zero;
				_rateMeter.Reset(0);
				_process = new FfmpegProcess();
				Status = DownloadStatus.Recording;
				ProgressTimer.Change(0, ProgressEventInterval * 1000);
				_work = Task.Run(Record);
			}

			NotifyDownloadStatusChanged(DownloadStatus.Recording);
		}

		public override void Stop()
		{
			Task work;
			FfmpegProcess process;

			lock (_sync)
			{
				if (!IsWorking)
					return;

				// Copied under the lock and used outside it, so waiting for Record doesn't hold
				// the lock.
				work = _work;
				process = _process;
			}

			process.Quit();
			work.Wait();
		}

		// a live stream can't be paused: what is recorded is kept as a finished file
		public override void Pause() => Stop();

		private void Record()
		{
			int exitCode;
			Exception error = null;

			try
			{
				var inputs = string.Join(" ", Urls.Select(url => $"-i \"{url}\""));
				// -c copy writes the streams without re-encoding; the callback copies the
				// process's reported Size and Time into Length and Duration.
				exitCode = _process.Run($"-hide_banner {inputs} -c copy \"{FileName}\"", process =>
				{
					Length = process.Size;
					Duration = process.Time;
				});
			}
			catch (Exception ex)
			{
				// A throw counts as a failure with code -1, and the exception is kept as the
				// error.
				exitCode = -1;
				error = ex;
			}

			ProgressTimer.Change(Timeout.Infinite, Timeout.Infinite);

			// DeleteOutputFile takes precedence over the exit code: even a failed recording ends
			// as Canceled with its file deleted.
			if (DeleteOutputFile)
			{
				FileSystem.DeleteFile(FileName);
				Status = DownloadStatus.Canceled;
				NotifyDownloadStatusChanged(DownloadStatus.Canceled);
			}
			else if (exitCode == 0)
			{
				Status = DownloadStatus.Completed;
				NotifyDownloadStatusChanged(DownloadStatus.Completed);
				NotifyDownloadFinished();
			}
			else
			{
				// Without a caught exception, the error is built from the exit code and ffmpeg's
				// error text.
				error ??= new FfmpegException(exitCode, _process.ErrorText);
				Log.Error($"Recording to {FileName} failed: {error.Message}", error);
				Status = DownloadStatus.Error;
				NotifyDownloadStatusChanged(DownloadStatus.Error);
				NotifyDownloadError(error);
			}
		}

		public override void FromPreserved(IPreserved preserved)
		{
			var p = (StreamRecordingTaskPreserved)preserved;

			Id = p.Id;
			Status = p.Status;
			// A missing URL list becomes empty; Length and Duration aren't stored, so they start
			// at zero.
			Urls = p.Urls ?? new List<string>();
			FileName = p.FileName;
		}

		public override IPreserved ToPreserved() => new StreamRecordingTaskPreserved
		{
			Id = Id,
			Status = Status,
			Urls = Urls,
			FileName = FileName
		};
	}
}
