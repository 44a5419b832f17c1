/*
 * Stream bitrates, each value equal to its kilobits per second.
 */
namespace Rennonex
{
	public enum AudioQuality
	{
		_32kbps = 32,
		_48kbps = 48,
		_50kbps = 50,
		_70kbps = 70,
		_128kbps = 128,
		_160kbps = 160,
		_192kbps = 192,
		_256kbps = 256,
		_320kbps = 320,
		_384kbps = 384
	}
}
