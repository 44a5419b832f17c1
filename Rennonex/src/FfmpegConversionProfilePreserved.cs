/*
 * Storage shape of a conversion profile; Type holds the full name of the profile class that wrote
 * it.
 */
namespace Rennonex
{
	public class FfmpegConversionProfilePreserved : IPreserved
	{
		public string Type { get; set; }

		public List<string> Input { get; set; }

		public string OutputFileName { get; set; }

		public bool DeleteInput { get; set; }

		public int AudioBitRate { get; set; }

		public int VideoScale { get; set; }
	}
}
