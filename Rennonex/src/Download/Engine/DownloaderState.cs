/*
 * Engine states of a file transfer, kept and restored with its preserved state.
 */
namespace Rennonex.Download.Engine
{
	public enum DownloaderState
	{
		NeedToPrepare,
		Preparing,
		Prepared,
		Working,
		Pausing,
		Paused,
		Ended,
		EndedWithError
	}
}
