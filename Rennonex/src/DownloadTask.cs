/*
 * Base for download tasks that report progress, errors, completion and status through events
 * raised via SafeEvent.Raise. A timer created in the constructor calls OnProgressTimerTick, which
 * publishes the current Progress. Subclasses supply the work, the measurements, and the conversion
 * to and from a preserved record.
 */
using Rennonex.Download.Engine;

namespace Rennonex
{
	public abstract class DownloadTask : IPreservable<IPreserved>
	{
		public DownloadStatus Status { get; set; }

		public Guid Id { get; set; }

		public abstract double Progress { get; protected set; }

		public abstract long BytesDownloaded { get; }

		public abstract long Length { get; protected set;  }

		public abstract double Rate { get; }

		public abstract double Eta { get; }

		public abstract bool IsWorking { get; }

		public delegate void DownloadErrorEventHandler(object sender, Exception error);

		public delegate void DownloadStatusChangedEventHandler(object sender, DownloadStatus status);

		public event EventHandler? DownloadFinished;

		public event EventHandler<double>? DownloadProgress;

		public event DownloadErrorEventHandler? DownloadError;

		public event DownloadStatusChangedEventHandler? DownloadStatusChanged;

		protected const int ProgressEventInterval = 2;

		protected Timer ProgressTimer;

		protected DownloadTask()
		{
			Id = Guid.NewGuid();

			// A due time of Infinite keeps the timer idle until a subclass changes it; once
			// running, it ticks every ProgressEventInterval seconds, which is 2000 ms.
			ProgressTimer = new Timer(OnProgressTimerTick, null, Timeout.Infinite, ProgressEventInterval * 1000);
		}

		public abstract void Start();

		public abstract void Stop();

		public abstract void Pause();

		public abstract void FromPreserved(IPreserved preserved);

		public abstract IPreserved ToPreserved();

		protected void NotifyDownloadStatusChanged(DownloadStatus status)
			=> SafeEvent.Raise(() => DownloadStatusChanged?.Invoke(this, status));

		protected void NotifyDownloadError(Exception error)
			=> SafeEvent.Raise(() => DownloadError?.Invoke(this, error));

		protected void NotifyDownloadFinished()
			=> SafeEvent.Raise(() => DownloadFinished?.Invoke(this, EventArgs.Empty));

		protected void NotifyDownloadProgress(double progress)
			=> SafeEvent.Raise(() => DownloadProgress?.Invoke(this, progress));

		protected void OnProgressTimerTick(object state) => NotifyDownloadProgress(Progress);
	}
}
