using System.Reflection;

namespace Rennonex;

public static class VideoQualityExtensions
{
    public static int GetFrameHeight(this VideoQuality videoQuality)
    {
        var type = typeof(VideoQuality);
        var memberInfo = type.GetMember(videoQuality.ToString());
        var infoAttributes = memberInfo[0].GetCustomAttributes(typeof(FrameSizeAttribute), false);
        return ((FrameSizeAttribute)infoAttributes[0]).Height;
    }
}
