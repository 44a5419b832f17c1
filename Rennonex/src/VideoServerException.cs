namespace Rennonex;

/// <summary>
/// Exception indicates, that media site currently not supporting requested functionality
/// </summary>
public class VideoServerException : ProviderException
{
    public VideoServerException(string message)
        : base(message)
    {
    }

    public VideoServerException(string message, string siteUrl)
        : base(message, siteUrl)
    {
    }

    /// <summary>
    /// Creates plugin exception
    /// </summary>
    /// <param name="message">exception message</param>
    /// <param name="siteUrl">url of the media site</param>
    public VideoServerException(string message, string siteUrl, MediaInfo mediaInfo)
        : base(message, siteUrl, mediaInfo)
    {
    }
}
