/*
 * Builds ffmpeg arguments for MP4 output, using a hardware encoder when one is detected and
 * software encoding otherwise.
 */
namespace Rennonex;

public class Mp4ConversionProfile : FfmpegConversionProfile
{
	private const string SoftwareConvertPattern = "-hide_banner -y -i \"{0}\" -qscale 0 -map 0 -c:s mov_text {1} \"{2}\"";

	private const string HwaccelConvertPattern =
		"-hide_banner -hwaccel auto -y -i \"{0}\" -map 0 -c:v {3} -b:v 15M -c:s mov_text {1} \"{2}\"";

	public override string FormatName => "mp4";

	public override string GetFfmpegCommandArgs()
	{
		var command = HwaccelConvertPattern;
		var encoder = string.Empty;

		// Blocks the caller, polling once a second until all six detection flags are set.
		while (
			HardwareAcceleration.SupportsCUDA_HEVC == null
			|| HardwareAcceleration.SupportsCUDA_h264 == null
			|| HardwareAcceleration.SupportsAmf_HEVC == null
			|| HardwareAcceleration.SupportsAmf_h264 == null
			|| HardwareAcceleration.SupportsQSV_HEVC == null
			|| HardwareAcceleration.SupportsQSV_h264 == null
		)
		{
			Thread.Sleep(TimeSpan.FromSeconds(1));
		}

		// The order of preference is CUDA, then AMF, then QSV, with HEVC chosen only when
		// VideoScale ≥ 2160; at 1080 with CUDA support, for example, the result is h264_nvenc.
		if (HardwareAcceleration.SupportsCUDA_HEVC.Value && VideoScale >= 2160)
			encoder = "hevc_nvenc";
		else if (HardwareAcceleration.SupportsCUDA_h264.Value)
			encoder = "h264_nvenc";
		else if (HardwareAcceleration.SupportsAmf_HEVC.Value && VideoScale >= 2160)
			encoder = "hevc_amf";
		else if (HardwareAcceleration.SupportsAmf_h264.Value)
			encoder = "h264_amf";
		else if (HardwareAcceleration.SupportsQSV_HEVC.Value && VideoScale >= 2160)
			encoder = "hevc_qsv";
		else if (HardwareAcceleration.SupportsQSV_h264.Value)
			encoder = "h264_qsv";
		else
			command = SoftwareConvertPattern;

		// Only the first input is used, and the software pattern has no {3}, so the encoder is
		// ignored there.
		return string.Format(command, Input.First(), VideoScaleCommandArg, OutputFileName, encoder);
	}
}
