namespace Rennonex
{
	public class AviConversionProfile : FfmpegConversionProfile
	{
		public override string FormatName => "avi";
		public override string GetFfmpegCommandArgs() => throw new NotImplementedException();
	}
}
