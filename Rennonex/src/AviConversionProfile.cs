/*
 * Builds ffmpeg arguments that re-encode the first input to AVI with MPEG-4 video, MP3 audio and
 * optional scaling.
 */
namespace Rennonex
{
	public class AviConversionProfile : FfmpegConversionProfile
	{
		private const string SoftwareArgs = "-hide_banner -y -i \"{0}\" -c:v mpeg4 -q:v 2 -c:a libmp3lame {1} \"{2}\"";

		public override string FormatName => "avi";

		public override string GetFfmpegCommandArgs() => string.Format(SoftwareArgs, Input.First(), VideoScaleCommandArg, OutputFileName);
	}
}
