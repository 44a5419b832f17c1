/*
 * Converts the first input to MP3 audio with libmp3lame, dropping video and overwriting the output
 * file.
 */
namespace Rennonex
{
	public class Mp3ConversionProfile : FfmpegConversionProfile
	{
		private const string SoftwareArgs = "-hide_banner -y -i \"{0}\" -vn -c:a libmp3lame {1} \"{2}\"";

		public override string FormatName => "mp3";

		public override string GetFfmpegCommandArgs() => string.Format(SoftwareArgs, Input.First(), AudioBitRateCommandArg, OutputFileName);
	}
}
