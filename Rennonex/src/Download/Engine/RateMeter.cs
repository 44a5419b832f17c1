namespace Rennonex.Download.Engine
{
	/// <summary>Bytes per second over the last second or more of a growing byte count.</summary>
	internal sealed class RateMeter
	{
		private readonly object _sync = new();
		private long _bytes;
		private DateTime _time = DateTime.UtcNow;
		private double _rate;

		public void Reset(long bytes)
		{
			lock (_sync)
			{
				_bytes = bytes;
				_time = DateTime.UtcNow;
				_rate = 0;
			}
		}

		public double Measure(long bytes)
		{
			lock (_sync)
			{
				var seconds = (DateTime.UtcNow - _time).TotalSeconds;
				if (seconds >= 1)
				{
					_rate = Math.Max(0, (bytes - _bytes) / seconds);
					_bytes = bytes;
					_time = DateTime.UtcNow;
				}
				return _rate;
			}
		}
	}

	/// <summary>Runs an event raise so that a failing handler is logged instead of ending the engine's thread (and the process).</summary>
	internal static class SafeEvent
	{
		public static void Raise(Action raise)
		{
			try
			{
				raise();
			}
			catch (Exception ex)
			{
				Log.Error("A download or conversion event handler failed: " + ex.Message, ex);
			}
		}
	}
}
