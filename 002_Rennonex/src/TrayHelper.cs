namespace Rennonex
{
	public static class TrayHelper
	{
		public static void ShowTrayNotification(string message) => throw new NotImplementedException();
	}
}
