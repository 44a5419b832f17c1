namespace Rennonex
{
	public static class LicenseFactory
	{
		private static readonly Lazy<KeyForge> Instance = new(() => new KeyForge());

		/// <summary>The one licence engine of the process.</summary>
		public static KeyForge LicenseHelper => Instance.Value;
	}
}
