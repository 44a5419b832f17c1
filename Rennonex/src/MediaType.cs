/*
 * Three kinds of download source; VideoDownload always reports Video.
 */
namespace Rennonex
{
	public enum MediaType
	{
		Video,
		Playlist,
		Channel
	}
}
