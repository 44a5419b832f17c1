namespace Rennonex
{
	public static class Authorization
	{
		public static string GenerateVP3Token() => throw new NotImplementedException();
	}
}
