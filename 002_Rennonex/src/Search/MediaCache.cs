namespace Rennonex.Search
{
	public class MediaCache
	{
		public object this[string id] => throw new NotImplementedException();
		public object this[int index] => throw new NotImplementedException();
		public int GetIndex(object item) => throw new NotImplementedException();
		public int GetLength() => throw new NotImplementedException();
	}
}
