/*
 * The choices of one download request: which media, what to do with it, audio and video quality,
 * target folder and file name, audio track, subtitles and playlist items.
 */
namespace Rennonex
{
	public class RequestNewDownloadObject
	{
		public string MediaId { get; set; }

		public MediaType MediaType { get; set; }

		public DesiredAction Action { get; set; }

		public AudioQuality AudioQuality { get; set; }

		public VideoQuality VideoQuality { get; set; }

		public string Folder { get; set; }

		public string FileName { get; set; }

		public string AudioTrackId { get; set; }

		public string AudioTrackItag { get; set; }

		public List<string> SubtitleIds { get; set; }

		public List<string> PlaylistItems { get; set; }
	}
}
