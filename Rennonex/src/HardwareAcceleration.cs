/*
 * Probes which hardware video encoders ffmpeg can run by encoding a short synthetic clip with each
 * one on a background task. The six flags are set one after another in the order written and are
 * logged together at the end, so code that reads them meanwhile sees null for any encoder not yet
 * tried.
 */
using System.Diagnostics;

namespace Rennonex
{
	/// <summary>
	/// Which hardware encoders ffmpeg can use here. Each flag stays null until StartDetection has tried its encoder.
	/// </summary>
	public static class HardwareAcceleration
	{
		public static bool? SupportsCUDA_HEVC { get; private set; }
		public static bool? SupportsCUDA_h264 { get; private set; }
		public static bool? SupportsAmf_HEVC { get; private set; }
		public static bool? SupportsAmf_h264 { get; private set; }
		public static bool? SupportsQSV_HEVC { get; private set; }
		public static bool? SupportsQSV_h264 { get; private set; }

		/// <summary>
		/// The task is neither returned nor awaited, so callers can tell that detection has
		/// finished only by the flags turning non-null.
		/// </summary>
		public static void StartDetection() => Task.Run(() =>
		{
			SupportsCUDA_HEVC = CanEncode("hevc_nvenc");
			SupportsCUDA_h264 = CanEncode("h264_nvenc");
			SupportsAmf_HEVC = CanEncode("hevc_amf");
			SupportsAmf_h264 = CanEncode("h264_amf");
			SupportsQSV_HEVC = CanEncode("hevc_qsv");
			SupportsQSV_h264 = CanEncode("h264_qsv");
			Log.Info($"Hardware encoders: nvenc {SupportsCUDA_HEVC}/{SupportsCUDA_h264}, amf {SupportsAmf_HEVC}/{SupportsAmf_h264}, qsv {SupportsQSV_HEVC}/{SupportsQSV_h264}");
		});

		/// <summary>Encodes a few blank frames with the encoder; true when ffmpeg succeeds.</summary>
		private static bool CanEncode(string encoder)
		{
			try
			{
				// The input is a 0.1 second 256x256 solid colour from lavfi and the output is
				// discarded, so only whether the encoder starts and runs matters.
				using var process = Process.Start(new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -f lavfi -i color=size=256x256:duration=0.1 -c:v {encoder} -f null -")
				{
					UseShellExecute = false,
					RedirectStandardError = true,
					RedirectStandardOutput = true
				});
				// Standard error is read to the end before the wait, so a full pipe cannot stall
				// ffmpeg; this call blocks until ffmpeg closes the stream.
				process!.StandardError.ReadToEnd();
				if (!process.WaitForExit(30000))
					process.Kill();
				// A killed process may not report HasExited yet, and reading ExitCode then would
				// throw, so HasExited is checked first.
				return process.HasExited && process.ExitCode == 0;
			}
			catch (Exception ex)
			{
				// A missing ffmpeg binary or any other start failure counts as unsupported.
				Log.Warning($"Probing encoder {encoder} failed", ex);
				return false;
			}
		}
	}
}
