/*
 * Statuses a download reports to its listeners, from idle to finished or failed.
 */
namespace Rennonex
{
	public enum DownloadStatus
	{
		Idle,
		Queued,
		Preparing,
		Downloading,
		Recording,
		Merging,
		Converting,
		Paused,
		Pausing,
		Completed,
		Done,
		Error,
		Canceled,
		FileNotFound
	}
}
