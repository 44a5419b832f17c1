/*
 * Convert runs Run on the thread pool. Run reports 0 %, hands the profile's arguments to an
 * FfmpegProcess and turns each progress report into a percent. It then reports the end as
 * canceled, as success on exit code 0, or as an FfmpegException. A merge profile's subtitles are
 * deleted whatever the outcome, and both events are raised on the worker thread through SafeEvent.
 */
using Rennonex.Download.Engine;

namespace Rennonex
{
	/// <summary>Runs one conversion profile through ffmpeg in the background, reporting progress in percent and its end.</summary>
	public class FfmpegWrapper
	{
		private readonly FfmpegProcess _process = new();
		private bool _canceled;
		private Task _work;

		public FfmpegWrapper(FfmpegConversionProfile profile) => ConversionProfile = profile;

		public FfmpegConversionProfile ConversionProfile { get; }

		public event EventHandler<double> ConversionProgress;

		public event EventHandler<ConversionEndedEventArgs> ConversionEnded;

		public void Convert() => _work = Task.Run(Run);

		/// <summary>Stops ffmpeg, deletes what it has written so far and returns once ConversionEnded has reported the cancellation.</summary>
		public void Cancel()
		{
			// Set before Quit so that Run, once ffmpeg exits, reports a cancellation instead of an
			// error.
			_canceled = true;
			_process.Quit();
			_work?.Wait();
		}

		private void Run()
		{
			ConversionEndedEventArgs result;

			SafeEvent.Raise(() => ConversionProgress?.Invoke(this, 0));

			try
			{
				var exitCode = _process.Run(ConversionProfile.GetFfmpegCommandArgs(), process =>
				{
					// Reported only once the duration is known; a Time of 30 s against a Duration
					// of 120 s gives 25.
					if (process.Duration > TimeSpan.Zero)
						SafeEvent.Raise(() => ConversionProgress?.Invoke(this, Math.Min(100, process.Time / process.Duration * 100)));
				});

				if (_canceled)
				{
					FileSystem.DeleteFile(ConversionProfile.OutputFileName);
					result = new ConversionEndedEventArgs(null, true);
				}
				else
				{
					result = exitCode == 0
						? new ConversionEndedEventArgs()
						: new ConversionEndedEventArgs(new FfmpegException(exitCode, _process.ErrorText));
				}
			}
			catch (Exception ex)
			{
				Log.Error($"Conversion to {ConversionProfile.OutputFileName} failed: {ex.Message}", ex);
				// Failures that have no exit code, such as ffmpeg not starting, use -1.
				result = new ConversionEndedEventArgs(new FfmpegException(-1, ex.Message, ex));
			}

			(ConversionProfile as MergeConversionProfile)?.Subtitles?.ForEach(subtitle => subtitle.Delete());

			SafeEvent.Raise(() => ConversionEnded?.Invoke(this, result));
		}
	}
}
