/*
 * Container formats of a video link; VideoLink gives WebM and Flv their own extensions and every
 * other format "mp4".
 */
namespace Rennonex
{
	public enum VideoFormat
	{
		Unknown,
		Mp4,
		WebM,
		Flv
	}
}
