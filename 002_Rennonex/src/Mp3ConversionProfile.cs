namespace Rennonex
{
	public class Mp3ConversionProfile : FfmpegConversionProfile
	{
		public override string FormatName => "mp3";
		public override string GetFfmpegCommandArgs() => throw new NotImplementedException();
	}
}
