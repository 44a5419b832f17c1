namespace Rennonex.Search
{
	/// <summary>
	/// The media information received, in the order it was received (the latest last), and the last
	/// results of each search.
	/// </summary>
	public class MediaCache
	{
		private readonly List<MediaInfoCacheItem> _items = new();
		private readonly Dictionary<string, List<MediaInfo>> _searches = new();

		/// <summary>The item of the media with this id, or null.</summary>
		public MediaInfoCacheItem this[string id]
		{
			get { lock (_items) return _items.Find(item => item.MediaInfo.Id == id); }
		}

		public MediaInfoCacheItem this[int index]
		{
			get { lock (_items) return _items[index]; }
		}

		/// <summary>The position of the item, or -1 when it is null or not in the cache.</summary>
		public int GetIndex(MediaInfoCacheItem item)
		{
			lock (_items) return _items.IndexOf(item);
		}

		public int GetLength()
		{
			lock (_items) return _items.Count;
		}

		/// <summary>Puts the media information last; an earlier item of the same id is taken out.</summary>
		public void Add(MediaInfo info)
		{
			lock (_items)
			{
				_items.RemoveAll(item => item.MediaInfo.Id == info.Id);
				_items.Add(new MediaInfoCacheItem { MediaInfo = info });
			}
		}

		public List<MediaInfo> GetSearch(string key)
		{
			lock (_items) return _searches.GetValueOrDefault(key);
		}

		public void SetSearch(string key, List<MediaInfo> results)
		{
			lock (_items) _searches[key] = results;
		}

		public void Clear()
		{
			lock (_items)
			{
				_items.Clear();
				_searches.Clear();
			}
		}
	}
}
