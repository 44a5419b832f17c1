/*
 * The requested download or extraction, each tagged with its output format string, e.g. ExtractAac
 * with m4a.
 */
namespace Rennonex
{
	public enum DesiredAction
	{
		[StringValue("mp4")]
		DownloadMp4,
		[StringValue("webm")]
		DownloadWebM,
		[StringValue("mp3")]
		ExtractMp3,
		[StringValue("m4a")]
		ExtractAac,
		[StringValue("ogg")]
		ExtractVorbis,
		[StringValue("avi")]
		DownloadAndConvertToAvi
	}
}
