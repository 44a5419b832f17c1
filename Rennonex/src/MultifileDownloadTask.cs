/*
 * Runs several file downloads as one task. Its size, bytes, progress, rate and time left are sums
 * or ratios over the parts, and each part's finished and error events drive the task's own status.
 * Start and Halt change the status under a lock and raise events only after leaving it. The first
 * part error moves the task to Error and stops the other parts, and only the last part to complete
 * moves it to Completed.
 */
using Rennonex.Download.Engine;

namespace Rennonex
{
	/// <summary>Downloads the parts of one media (video and audio) together; finishes when every part has.</summary>
	public class MultifileDownloadTask : DownloadTask
	{
		/// <summary>
		/// Guards Status changes so that start, halt, completion and error don't overlap and each
		/// status event is raised once.
		/// </summary>
		private readonly object _sync = new();
		private readonly RateMeter _rateMeter = new();

		public MultifileDownloadTask(List<FileDownloadTask> downloads)
		{
			Downloads = downloads;
			Subscribe();
		}

		public MultifileDownloadTask(IPreserved preserved)
		{
			FromPreserved(preserved);
			Subscribe();
		}

		public List<FileDownloadTask> Downloads { get; private set; }
		public override double Progress
		{
			// Example: parts at 30 of 100 MB and 20 of 50 MB give 50 * 100 / 150 = 33.3; the
			// setter ignores writes since the value is always derived from the parts.
			get => Length > 0 ? BytesDownloaded * 100.0 / Length : 0;
			protected set { }
		}
		public override long BytesDownloaded => Downloads.Sum(d => d.BytesDownloaded);
		public override long Length
		{
			get => Downloads.Sum(d => d.Length);
			protected set { }
		}
		public override double Rate => IsWorking ? _rateMeter.Measure(BytesDownloaded) : 0;
		/// <summary>
		/// Seconds left at the current rate, or 0 when nothing is moving.
		/// </summary>
		public override double Eta => Rate > 0 ? (Length - BytesDownloaded) / Rate : 0;
		public override bool IsWorking => Downloads.Any(d => d.IsWorking);

		private void Subscribe()
		{
			foreach (var download in Downloads)
			{
				download.DownloadFinished += OnPartFinished;
				download.DownloadError += OnPartError;
			}
		}

		public override void Start()
		{
			lock (_sync)
			{
				// A second Start while any part still works does nothing.
				if (IsWorking)
					return;

				Status = DownloadStatus.Downloading;
				_rateMeter.Reset(BytesDownloaded);
				ProgressTimer.Change(0, ProgressEventInterval * 1000);
			}

			NotifyDownloadStatusChanged(DownloadStatus.Downloading);

			foreach (var download in Downloads)
				download.Start();
		}

		public override void Stop() => Halt(DownloadStatus.Canceled);

		public override void Pause() => Halt(DownloadStatus.Paused);

		/// <summary>
		/// Parts are paused or stopped before the lock is taken; if a part's finish or error
		/// handler has already left Downloading by then, no status event follows.
		/// </summary>
		private void Halt(DownloadStatus status)
		{
			if (!IsWorking)
				return;

			foreach (var download in Downloads)
			{
				if (status == DownloadStatus.Paused)
					download.Pause();
				else
					download.Stop();
			}

			lock (_sync)
			{
				if (Status != DownloadStatus.Downloading)
					return;

				ProgressTimer.Change(Timeout.Infinite, Timeout.Infinite);
				Status = status;
			}

			NotifyDownloadStatusChanged(status);
		}

		private void OnPartFinished(object sender, EventArgs e)
		{
			lock (_sync)
			{
				// Only the last part to complete ends the task; any later call finds the status no
				// longer Downloading, so Completed is raised once.
				if (Status != DownloadStatus.Downloading || Downloads.Any(d => d.Status != DownloadStatus.Completed))
					return;

				ProgressTimer.Change(Timeout.Infinite, Timeout.Infinite);
				Status = DownloadStatus.Completed;
			}

			NotifyDownloadStatusChanged(DownloadStatus.Completed);
			NotifyDownloadFinished();
		}

		private void OnPartError(object sender, Exception error)
		{
			lock (_sync)
			{
				if (Status != DownloadStatus.Downloading)
					return;

				ProgressTimer.Change(Timeout.Infinite, Timeout.Infinite);
				Status = DownloadStatus.Error;
			}

			// The other parts are stopped so nothing keeps downloading after the task has failed;
			// the failing part itself is skipped.
			foreach (var download in Downloads.Where(d => d != sender))
				download.Stop();

			NotifyDownloadStatusChanged(DownloadStatus.Error);
			NotifyDownloadError(error);
		}

		public override void FromPreserved(IPreserved preserved)
		{
			var p = (MultifileDownloadTaskPreserved)preserved;

			Id = p.Id;
			Status = p.Status;
			// Parts are rebuilt from their stored form, and the constructor subscribes to them
			// after this returns.
			Downloads = p.Downloads.Select(d => new FileDownloadTask(d)).ToList();
		}

		public override IPreserved ToPreserved() => new MultifileDownloadTaskPreserved
		{
			Id = Id,
			Status = Status,
			Downloads = Downloads.Select(d => (FileDownloadTaskPreserved)d.ToPreserved()).ToList()
		};
	}
}
