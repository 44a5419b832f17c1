using ElectronNET.API;
using ElectronNET.API.Entities;

namespace Rennonex
{
	public static class TrayHelper
	{
		/// <summary>Shows a desktop notification while ToastNotification is on; it plays a sound only while SoundNotification is on.</summary>
		public static void ShowTrayNotification(string message)
		{
			Log.Info($"Notification: {message}");
			if (!HybridSupport.IsElectronActive || !Configuration.GetValue<bool>("ToastNotification"))
				return;

			Electron.Notification.Show(new NotificationOptions(Application.PublicName, message)
			{
				Silent = !Configuration.GetValue<bool>("SoundNotification")
			});
		}
	}
}
