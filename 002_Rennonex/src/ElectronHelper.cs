namespace Rennonex
{
	public static class ElectronHelper
	{
		public static void IpcSend(string channel, params object[] data) => throw new NotImplementedException();
	}
}
