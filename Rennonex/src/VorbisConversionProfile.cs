/*
 * Builds ffmpeg arguments that encode audio from all inputs to Ogg Vorbis, dropping video with
 * -vn.
 */
namespace Rennonex;

public class VorbisConversionProfile : FfmpegConversionProfile
{
	private const string SoftwareArgs = "-hide_banner {0} -acodec libvorbis -vn {1} \"{2}\"";

	public override string FormatName => "ogg";

	public override string GetFfmpegCommandArgs()
		=> string.Format(SoftwareArgs
			, InputCommandArgs(Input)
			, AudioBitRateCommandArg, OutputFileName
		);
}
