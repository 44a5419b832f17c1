namespace Rennonex
{
	public static class NodeWrapper
	{
		public static string ExeName => throw new NotImplementedException();
	}
}
