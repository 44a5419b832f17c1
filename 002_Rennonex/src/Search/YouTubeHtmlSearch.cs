namespace Rennonex.Search
{
	public class YouTubeHtmlSearch
	{
		public static bool IsFetchingTrends { get; set; }
		public List<object> FetchTrends(SearchType type) => throw new NotImplementedException();
	}
}
