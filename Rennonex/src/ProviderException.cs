using System;
using System.Collections;
using System.Collections.Generic;

namespace Rennonex;

/// <summary>
/// Exception indicates internal problems of the plugin e.g. change in remote server
/// </summary>
public class ProviderException : ApplicationException
{
    private readonly Dictionary<string, string> _data = new(1);

    /// <summary>
    /// Creates plugin exception
    /// </summary>
    /// <param name="message">exception message</param>
    public ProviderException(string message)
        : base(message)
    {
    }

    public ProviderException(string message, string siteUrl)
        : base(message)
    {
        _data.Add("Url", siteUrl);
    }

    /// <summary>
    /// Creates plugin exception
    /// </summary>
    /// <param name="message">exception message</param>
    /// <param name="siteUrl">url of the media site</param>
    public ProviderException(string message, string siteUrl, MediaInfo mediaInfo)
        : base(message)
    {
        _data.Add("Url", siteUrl);
        MediaInfo = mediaInfo;
    }

    public override IDictionary Data => _data;

    public MediaInfo MediaInfo { get; private set; }

    public string Url
    {
        get => _data.ContainsKey("Url") ? _data["Url"] : null;
        set
        {
            if (!_data.ContainsKey("Url")) _data.Add("Url", value);
        }
    }
}
