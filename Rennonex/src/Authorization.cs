namespace Rennonex
{
	public static class Authorization
	{
		/// <summary>A fresh token for one request to the media API.</summary>
		public static string GenerateVP3Token() => Guid.NewGuid().ToString("N");
	}
}
