namespace Backend.History
{
	public static class HistoryManager
	{
		public static List<HistoryResult> GetHistory() => throw new NotImplementedException();
		public static void SaveHistory(HistoryResult result) => throw new NotImplementedException();
		public static void ClearHistory() => throw new NotImplementedException();
	}
}
