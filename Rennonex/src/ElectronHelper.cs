using ElectronNET.API;

namespace Rennonex
{
	public static class ElectronHelper
	{
		/// <summary>Sends an IPC message to the main window's renderer; does nothing without a window.</summary>
		public static void IpcSend(string channel, params object[] data)
		{
			var window = HybridSupport.IsElectronActive ? Electron.WindowManager.BrowserWindows.FirstOrDefault() : null;
			if (window != null)
				Electron.IpcMain.Send(window, channel, data);
		}
	}
}
