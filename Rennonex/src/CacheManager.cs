namespace Rennonex
{
	public static class CacheManager
	{
		/// <summary>Forgets the media information and search results received so far.</summary>
		public static void DeleteCache()
		{
			YouTubeManager.Cache.Clear();
			Log.Info("Cache deleted");
		}
	}
}
