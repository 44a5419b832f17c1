/*
 * Stored form of a recording: id, status, stream URLs and output file; size and duration are not
 * kept.
 */
namespace Rennonex
{
	public class StreamRecordingTaskPreserved : IPreserved
	{
		public Guid Id { get; set; }

		public DownloadStatus Status { get; set; }

		public List<string> Urls { get; set; }

		public string FileName { get; set; }
	}
}
