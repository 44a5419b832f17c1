namespace Rennonex
{
	public class AacConversionProfile : FfmpegConversionProfile
	{
		public override string FormatName => "m4a";
		public override string GetFfmpegCommandArgs() => throw new NotImplementedException();
	}
}
