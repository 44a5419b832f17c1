/*
 * A cached media's information, with an error stored beside it.
 */
namespace Rennonex.Search
{
	public class MediaInfoCacheItem
	{
		public MediaInfo MediaInfo { get; set; }
		public Exception Error { get; set; }
	}
}
