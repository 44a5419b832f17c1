namespace Rennonex
{
	public static class CacheManager
	{
		public static void DeleteCache() => throw new NotImplementedException();
	}
}
