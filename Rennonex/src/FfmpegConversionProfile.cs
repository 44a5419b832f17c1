/*
 * Base for ffmpeg conversions: subclasses turn the shared inputs, output name and options into an
 * argument string. The state round-trips through FfmpegConversionProfilePreserved together with
 * the concrete type's name.
 */
namespace Rennonex
{
	public abstract class FfmpegConversionProfile : IPreservable<FfmpegConversionProfilePreserved>
	{
		public List<string> Input { get; set; } = new();
		public string OutputFileName { get; set; }
		public bool DeleteInput { get; set; }
		public int AudioBitRate { get; set; }
		public int VideoScale { get; set; }
		/// <summary>
		/// A value of 192 gives -b:a 192k; zero or less adds nothing and leaves the bitrate to
		/// ffmpeg.
		/// </summary>
		protected string AudioBitRateCommandArg => AudioBitRate > 0 ? $"-b:a {AudioBitRate}k" : string.Empty;
		/// <summary>
		/// A value of 720 gives -vf scale=-2:720, a height of 720 with the width following the
		/// aspect ratio, rounded to an even number.
		/// </summary>
		protected string VideoScaleCommandArg => VideoScale > 0 ? $"-vf scale=-2:{VideoScale}" : string.Empty;
		/// <summary>
		/// Inputs a and b give -i "a" -i "b".
		/// </summary>
		protected static string InputCommandArgs(IEnumerable<string> inputs) => string.Join(" ", inputs.Select(input => $"-i \"{input}\""));
		public abstract string FormatName { get; }
		public abstract string GetFfmpegCommandArgs();

		public void FromPreserved(FfmpegConversionProfilePreserved preserved)
		{
			Input = preserved.Input ?? new List<string>();
			OutputFileName = preserved.OutputFileName;
			DeleteInput = preserved.DeleteInput;
			AudioBitRate = preserved.AudioBitRate;
			VideoScale = preserved.VideoScale;
		}

		public FfmpegConversionProfilePreserved ToPreserved() => new()
		{
			Type = GetType().FullName,
			Input = Input,
			OutputFileName = OutputFileName,
			DeleteInput = DeleteInput,
			AudioBitRate = AudioBitRate,
			VideoScale = VideoScale
		};
	}
}
