namespace Rennonex
{
	public class FfmpegWrapper
	{
		public FfmpegWrapper(FfmpegConversionProfile profile) => ConversionProfile = profile;
		public FfmpegConversionProfile ConversionProfile { get; }
		public event EventHandler<double> ConversionProgress;
		public event EventHandler<ConversionEndedEventArgs> ConversionEnded;
		public void Convert() => throw new NotImplementedException();
		public void Cancel() => throw new NotImplementedException();
	}
}
