/*
 * Stored form of a multi-part download: id, status and each part's stored form.
 */
namespace Rennonex
{
	public class MultifileDownloadTaskPreserved : IPreserved
	{
		public Guid Id { get; set; }

		public DownloadStatus Status { get; set; }

		public List<FileDownloadTaskPreserved> Downloads { get; set; }
	}
}
