/*
 * Reports whether any network connection is available, asked anew on each read.
 */
using System.Net.NetworkInformation;

namespace Rennonex
{
	public class NetworkMonitor
	{
		public bool Connected => NetworkInterface.GetIsNetworkAvailable();
	}
}
