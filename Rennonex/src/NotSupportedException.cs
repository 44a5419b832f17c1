using System;

namespace Rennonex;

/// <summary>
/// Exception indicates to user, that specified url not supported by the server
/// </summary>
public class NotSupportedException : ProviderException
{
    public NotSupportedException(string message)
        : base(message)
    {
    }

    public NotSupportedException(string message, string siteUrl)
        : base(message, siteUrl)
    {
    }

    public NotSupportedException(string message, string siteUrl, MediaInfo mediaInfo)
        : base(message, siteUrl, mediaInfo)
    {
    }
}
