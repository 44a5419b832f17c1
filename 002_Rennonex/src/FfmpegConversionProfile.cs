namespace Rennonex
{
	public abstract class FfmpegConversionProfile : IPreservable<FfmpegConversionProfilePreserved>
	{
		public List<string> Input { get; set; } = new();
		public string OutputFileName { get; set; }
		public bool DeleteInput { get; set; }
		public int AudioBitRate { get; set; }
		public int VideoScale { get; set; }
		protected string AudioBitRateCommandArg => throw new NotImplementedException();
		protected string VideoScaleCommandArg => throw new NotImplementedException();
		public abstract string FormatName { get; }
		public abstract string GetFfmpegCommandArgs();
		public void FromPreserved(FfmpegConversionProfilePreserved preserved) => throw new NotImplementedException();
		public FfmpegConversionProfilePreserved ToPreserved() => throw new NotImplementedException();
	}
}
