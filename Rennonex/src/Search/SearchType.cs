/*
 * The kind of item a search asks for; each kind has its own results filter and renderer.
 */
namespace Rennonex.Search
{
	public enum SearchType
	{
		Video,
		Playlist,
		Channel
	}
}
