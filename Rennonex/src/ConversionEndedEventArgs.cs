/*
 * Event data telling how a conversion ended: an optional error, and whether it was canceled.
 */
using System;

namespace Rennonex
{
	public class ConversionEndedEventArgs : EventArgs
	{
		public ConversionEndedEventArgs(Exception error = null, bool isCanceled = false)
		{
			Error = error;
			IsCanceled = isCanceled;
		}

		public bool IsCanceled { get; }

		public Exception Error { get; }	
	}
}
