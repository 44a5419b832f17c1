/*
 * Container formats of audio streams; Unknown is zero and thus the default.
 */
namespace Rennonex
{
	public enum AudioFormat
	{
		Unknown,
		Mp4,
		M4A,
		WebM,
		Mp3
	}
}
