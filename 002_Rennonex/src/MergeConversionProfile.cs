namespace Rennonex
{
	public class MergeConversionProfile : FfmpegConversionProfile
	{
		public FfmpegConversionProfile ConversionProfile { get; set; }
		public List<Subtitle> Subtitles { get; set; }
		public override string FormatName => "mp4";
		public override string GetFfmpegCommandArgs() => throw new NotImplementedException();
	}
}
