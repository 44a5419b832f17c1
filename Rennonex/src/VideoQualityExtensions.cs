/*
 * Finds the VideoQuality enum member by its name through reflection and returns the Height stored
 * on its FrameSizeAttribute.
 */
using System.Reflection;

namespace Rennonex;

public static class VideoQualityExtensions
{
    public static int GetFrameHeight(this VideoQuality videoQuality)
    {
        var memberInfo = typeof(VideoQuality).GetMember(videoQuality.ToString());
        var infoAttributes = memberInfo[0].GetCustomAttributes(typeof(FrameSizeAttribute), false);
        return ((FrameSizeAttribute)infoAttributes[0]).Height;
    }
}
