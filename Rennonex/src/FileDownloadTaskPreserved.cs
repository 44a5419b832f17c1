/*
 * A settable record of a file download task (identity, status, downloader state, file, URL, remote
 * info and segments) used as an IPreserved value.
 */
using Rennonex.Download.Engine;

namespace Rennonex
{
	public class FileDownloadTaskPreserved : IPreserved
	{
		public Guid Id { get; set; }

		public DownloadStatus Status { get; set; }

		public DownloaderState State { get; set; }

		public string FileName { get; set; }

		public string Url { get; set; }

		public RemoteFileInfoPreserved RemoteFileInfo { get; set; }

		public List<SegmentPreserved> Segments { get; set; }
	}
}
