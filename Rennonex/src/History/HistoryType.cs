/*
 * Kinds of history entry, stored in HistoryResult.MediaType.
 */
namespace Backend.History.Enums
{
	public enum HistoryType
	{
		Video,
		Playlist,
		Channel,
		Externally
	}
}
