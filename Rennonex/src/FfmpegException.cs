/*
 * An exception that carries an integer error code with its message. The sealed subclass adds no
 * members and lets handlers catch hardware-acceleration failures apart from other ffmpeg errors.
 */
using System;

namespace Rennonex
{
	public class FfmpegException : Exception
	{
		public FfmpegException(int errCode, string message)
			: base(message)
		{
			ErrorCode = errCode;
		}

		public FfmpegException(int errCode, string message, Exception innerException)
			: base(message, innerException)
		{
			ErrorCode = errCode;
		}

		public int ErrorCode { get; private set; }
	}

	public sealed class HardwareAccelerationException : FfmpegException
	{
		public HardwareAccelerationException(int errCode, string message)
			: base(errCode, message)
		{
		}

		public HardwareAccelerationException(int errCode, string message, Exception innerException)
			: base(errCode, message, innerException)
		{
		}
	}
}
