/*
 * Builds ffmpeg arguments that drop any video from the first input and encode its audio as AAC
 * into OutputFileName.
 */
namespace Rennonex
{
	public class AacConversionProfile : FfmpegConversionProfile
	{
		private const string SoftwareArgs = "-hide_banner -y -i \"{0}\" -vn -c:a aac {1} \"{2}\"";

		public override string FormatName => "m4a";

		public override string GetFfmpegCommandArgs() => string.Format(SoftwareArgs, Input.First(), AudioBitRateCommandArg, OutputFileName);
	}
}
