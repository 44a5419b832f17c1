/*
 * Builds ffmpeg arguments for WebM output from all inputs, using libvpx at a fixed 1900K bitrate
 * and CRF 10.
 */
namespace Rennonex;

public class WebmConversionProfile : FfmpegConversionProfile
{
	private const string SoftwareArgs = "-hide_banner -y {0} -c:v libvpx -b:v 1900K -crf 10 -f webm {1} \"{2}\"";

	public override string FormatName => "webm";

	public override string GetFfmpegCommandArgs()
	{
		return string.Format(SoftwareArgs
			, InputCommandArgs(Input)
			, VideoScaleCommandArg, OutputFileName
		);
	}
}
