/*
 * Stream qualities in rising order of frame height, each read from the member's FrameSize
 * attribute; a 60 fps member shares the height of the member before it.
 */
namespace Rennonex
{
	public enum VideoQuality
	{
		/// <summary>
		/// Names start with an underscore because an identifier can't begin with a digit, and
		/// VideoLink trims it for display.
		/// </summary>
		[FrameSize(Height = 72)]
		_72p,
		[FrameSize(Height = 144)]
		_144p,
		[FrameSize(Height = 144)]
		_144p60fps,
		[FrameSize(Height = 240)]
		_240p,
		[FrameSize(Height = 240)]
		_240p60fps,
		[FrameSize(Height = 270)]
		_270p,
		[FrameSize(Height = 360)]
		_360p,
		[FrameSize(Height = 360)]
		_360p60fps,
		[FrameSize(Height = 480)]
		_480p,
		[FrameSize(Height = 480)]
		_480p60fps,
		[FrameSize(Height = 720)]
		_720p,
		[FrameSize(Height = 720)]
		_720p60fps,
		[FrameSize(Height = 1080)]
		_1080p,
		[FrameSize(Height = 1080)]
		_1080p60fps,
		[FrameSize(Height = 1440)]
		_1440p,
		[FrameSize(Height = 1440)]
		_1440p60fps,
		[FrameSize(Height = 2160)]
		_2160p,
		[FrameSize(Height = 2160)]
		_2160p60fps,
		[FrameSize(Height = 3072)]
		_3072p,
		[FrameSize(Height = 4320)]
		_4320p,
		[FrameSize(Height = 4320)]
		_4320p60fps
	}
}
