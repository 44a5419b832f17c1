namespace Rennonex
{
	public class FfmpegConversionProfilePreserved : IPreserved
	{
		public string Type { get; set; }
	}
}
