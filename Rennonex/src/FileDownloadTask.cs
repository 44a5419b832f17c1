/*
 * Start runs Run on the thread pool. Run resumes when CanResume holds; otherwise Prepare probes
 * the server, splits the file into segments and preallocates it. Every segment then downloads in
 * parallel into its own offset. A segment that runs out of attempts cancels its siblings through a
 * linked source, and its error is the one reported. _state is the engine state that is preserved,
 * and Status is what listeners see.
 */
using System.Net.Http.Headers;
using Rennonex.Download.Engine;

namespace Rennonex
{
	/// <summary>
	/// Downloads one stream over HTTP into FileName, in up to four byte ranges at once. What each range has on
	/// disk is kept, so Start continues after Pause, Stop or an error, and after a restart through ToPreserved.
	/// </summary>
	public class FileDownloadTask : DownloadTask
	{
		private const int MaxSegments = 4;
		private const long MinSegmentSize = 1024 * 1024;
		private const int Attempts = 3;

		/// <summary>
		/// No timeout, since HttpClient's default 100 s would cut long transfers; stopping is done
		/// through cancellation tokens.
		/// </summary>
		private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

		private readonly object _sync = new();
		private readonly RateMeter _rateMeter = new();
		private CancellationTokenSource _cancellation;
		private Task _work;
		/// <summary>
		/// The first error of a segment that ran out of attempts, reported instead of the
		/// cancellation its siblings then throw.
		/// </summary>
		private Exception _error;
		private DownloaderState _state = DownloaderState.NeedToPrepare;
		private RemoteFileInfoPreserved _remoteFileInfo;
		private List<SegmentPreserved> _segments = new();

		public FileDownloadTask(string url, string fileName)
		{
			Url = url;
			FileName = fileName;
		}

		public FileDownloadTask(IPreserved preserved) => FromPreserved(preserved);

		public string Url { get; set; }
		public string SourceUrl { get; set; }
		public int Itag { get; set; }
		public string AudioTrackId { get; set; }
		public string FileName { get; private set; }
		public override double Progress { get; protected set; }
		public override long BytesDownloaded => _segments.Sum(segment => segment.Transferred);
		public override long Length { get; protected set; }
		/// <summary>
		/// RateMeter recomputes at most once a second. For the Eta, 100 MB long with 40 MB done at
		/// 2 MB/s gives 30 s.
		/// </summary>
		public override double Rate => IsWorking ? _rateMeter.Measure(BytesDownloaded) : 0;
		public override double Eta => Rate > 0 ? (Length - BytesDownloaded) / Rate : 0;
		public override bool IsWorking => _work is { IsCompleted: false };

		public override void Start()
		{
			lock (_sync)
			{
				if (IsWorking)
					return;

				_error = null;
				// A new source for each run, since a cancelled one stays cancelled.
				_cancellation = new CancellationTokenSource();
				// Counting from the bytes already on disk keeps a resumed download from showing
				// them as speed.
				_rateMeter.Reset(BytesDownloaded);
				Status = DownloadStatus.Downloading;
				// Multiplied by 1000 because Timer.Change takes milliseconds; Run stops the timer
				// when it ends.
				ProgressTimer.Change(0, ProgressEventInterval * 1000);
				var token = _cancellation.Token;
				_work = Task.Run(() => Run(token));
			}

			NotifyDownloadStatusChanged(DownloadStatus.Downloading);
		}

		/// <summary>
		/// Stop and Pause differ only in the status reported; both keep the segments, so Start
		/// continues after either.
		/// </summary>
		public override void Stop() => Halt(DownloadStatus.Canceled);

		public override void Pause() => Halt(DownloadStatus.Paused);

		/// <summary>Stops the transfer, waits until nothing more is written, then reports the status.</summary>
		private void Halt(DownloadStatus status)
		{
			Task work;
			lock (_sync)
			{
				if (!IsWorking)
					return;

				_cancellation.Cancel();
				work = _work;
			}

			// Waited outside the lock; on cancellation Run only sets the state and leaves the
			// status to this method.
			work.Wait();

			// Run had already finished or failed and reported that itself, so nothing more is
			// reported.
			if (_state is DownloaderState.Ended or DownloaderState.EndedWithError)
				return;

			Status = status;
			NotifyDownloadStatusChanged(status);
		}

		private async Task Run(CancellationToken token)
		{
			try
			{
				if (!CanResume())
					await Prepare(token);

				_state = DownloaderState.Working;

				// A failing segment cancels this linked source, not the caller's token, so the
				// catch below sees an error rather than a pause.
				using var failure = CancellationTokenSource.CreateLinkedTokenSource(token);
				await Task.WhenAll(_segments.ToList().Select(segment => DownloadSegment(segment, failure)));
			}
			catch (Exception ex)
			{
				ProgressTimer.Change(Timeout.Infinite, Timeout.Infinite);

				// Pause and Stop both leave the engine Paused; Halt reports the status.
				if (token.IsCancellationRequested)
				{
					_state = DownloaderState.Paused;
					return;
				}

				_state = DownloaderState.EndedWithError;
				var error = _error ?? ex;
				Log.Error($"Download of {FileName} failed: {error.Message}", error);
				Status = DownloadStatus.Error;
				NotifyDownloadStatusChanged(DownloadStatus.Error);
				NotifyDownloadError(error);
				return;
			}

			ProgressTimer.Change(Timeout.Infinite, Timeout.Infinite);
			_state = DownloaderState.Ended;
			Progress = 100;
			Status = DownloadStatus.Completed;
			NotifyDownloadStatusChanged(DownloadStatus.Completed);
			NotifyDownloadFinished();
		}

		/// <summary>True when the file on disk still matches the kept segments, so that only the rest is fetched.</summary>
		private bool CanResume()
			=> _remoteFileInfo is { AcceptRanges: true } && _segments.Count > 0 && File.Exists(FileName)
			   && new FileInfo(FileName).Length == _remoteFileInfo.FileSize;

		/// <summary>Asks the server for the size and range support, splits the file into segments and sizes the file.</summary>
		private async Task Prepare(CancellationToken token)
		{
			_state = DownloaderState.Preparing;

			using (var request = new HttpRequestMessage(HttpMethod.Get, Url))
			{
				// Asking for bytes 0- makes a server with range support answer 206 with the total
				// in Content-Range; other servers answer 200.
				request.Headers.Range = new RangeHeaderValue(0, null);
				// Only the headers are read; disposing the response at the end of the block drops
				// the body.
				using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
				response.EnsureSuccessStatusCode();

				var headers = response.Content.Headers;
				var acceptRanges = response.StatusCode == System.Net.HttpStatusCode.PartialContent && headers.ContentRange?.Length != null;
				// The size comes from Content-Range when ranges work, else from Content-Length,
				// else it is -1.
				_remoteFileInfo = new RemoteFileInfoPreserved
				{
					FileSize = (acceptRanges ? headers.ContentRange.Length : headers.ContentLength) ?? -1,
					AcceptRanges = acceptRanges
				};
			}

			var size = _remoteFileInfo.FileSize;
			// One segment per MiB, between 1 and 4: 2.5 MiB gives 2 and 10 MiB gives 4; without
			// ranges there is always 1.
			var count = _remoteFileInfo.AcceptRanges ? (int)Math.Clamp(size / MinSegmentSize, 1, MaxSegments) : 1;

			// An even split with inclusive ends: size 10 in 4 gives 0-1, 2-4, 5-6 and 7-9. An
			// unknown size gives one segment from 0 to -1, read to the end.
			_segments = Enumerable.Range(0, count).Select(i => new SegmentPreserved
			{
				StartPosition = size * i / count,
				EndPosition = size < 0 ? -1 : size * (i + 1) / count - 1
			}).ToList();

			Length = Math.Max(size, 0);
			Progress = 0;

			// Create discards any old content. Setting the length lets each segment write at its
			// own offset, and ReadWrite sharing lets all segments open the file at once.
			await using (var file = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
				file.SetLength(Length);

			_state = DownloaderState.Prepared;
		}

		private async Task DownloadSegment(SegmentPreserved segment, CancellationTokenSource failure)
		{
			var token = failure.Token;

			for (var attempt = 1; ; attempt++)
			{
				try
				{
					// Without range support a retry cannot continue mid-file, so it starts over
					// from byte 0.
					if (!_remoteFileInfo.AcceptRanges)
						segment.Transferred = 0;

					var position = segment.StartPosition + segment.Transferred;

					// A segment completed before a resume returns without a request, e.g. 0-1 with
					// 2 bytes transferred has position 2.
					if (segment.EndPosition >= 0 && position > segment.EndPosition)
						return;

					using var request = new HttpRequestMessage(HttpMethod.Get, Url);

					if (_remoteFileInfo.AcceptRanges)
						request.Headers.Range = new RangeHeaderValue(position, segment.EndPosition);

					using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
					response.EnsureSuccessStatusCode();

					await using var stream = await response.Content.ReadAsStreamAsync(token);
					// unbuffered, so that what Transferred counts is with the system even if the program ends
					await using var file = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, 0);
					file.Position = position;

					var buffer = new byte[81920];
					int read;

					while ((read = await stream.ReadAsync(buffer, token)) > 0)
					{
						await file.WriteAsync(buffer.AsMemory(0, read), token);
						// Counted right after each write, so the preserved Transferred matches
						// what is on disk.
						segment.Transferred += read;
						Progress = Length > 0 ? BytesDownloaded * 100.0 / Length : 0;
					}

					// A short body throws, so the retry continues from where it stopped.
					if (segment.EndPosition >= 0 && segment.StartPosition + segment.Transferred <= segment.EndPosition)
						throw new IOException("The server closed the connection before the end of the range.");

					// Without ranges the size is known only once the body ends.
					if (!_remoteFileInfo.AcceptRanges)
						Length = segment.Transferred;

					return;
				}
				catch (Exception ex) when (!token.IsCancellationRequested)
				{
					// Cancellation skips this handler. Attempts 1 and 2 wait 1 s and retry; the
					// third failure gives up, so each segment is tried three times.
					if (attempt < Attempts)
					{
						Log.Warning($"Download of {FileName}: attempt {attempt} failed, retrying", ex);
						await Task.Delay(1000, token);
						continue;
					}

					_error ??= ex;
					// Stops the other segments; Run then reports _error.
					failure.Cancel();
					throw;
				}
			}
		}

		public override void FromPreserved(IPreserved preserved)
		{
			var p = (FileDownloadTaskPreserved)preserved;

			Id = p.Id;
			Status = p.Status;
			FileName = p.FileName;
			Url = p.Url;
			_remoteFileInfo = p.RemoteFileInfo;
			_segments = p.Segments ?? new List<SegmentPreserved>();
			// a transfer that was running when the program ended continues like a paused one
			_state = p.State is DownloaderState.Preparing or DownloaderState.Prepared or DownloaderState.Working or DownloaderState.Pausing
				? DownloaderState.Paused
				: p.State;
			// An unknown size (-1) or missing info gives 0; 4 MiB transferred of 10 MiB gives a
			// Progress of 40.
			Length = Math.Max(_remoteFileInfo?.FileSize ?? 0, 0);
			Progress = Length > 0 ? BytesDownloaded * 100.0 / Length : 0;
		}

		/// <summary>
		/// The segments are copied, so the snapshot stays fixed while running segments keep
		/// counting.
		/// </summary>
		public override IPreserved ToPreserved() => new FileDownloadTaskPreserved
		{
			Id = Id,
			Status = Status,
			State = _state,
			FileName = FileName,
			Url = Url,
			RemoteFileInfo = _remoteFileInfo,
			Segments = _segments.Select(s => new SegmentPreserved
			{
				StartPosition = s.StartPosition,
				EndPosition = s.EndPosition,
				Transferred = s.Transferred
			}).ToList()
		};
	}
}
