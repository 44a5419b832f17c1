/*
 * Serves video metadata from YouTubeManager as Base64-encoded JSON, either freshly fetched or read
 * from its ordered cache. Fetches report through a callback, so each fetching action blocks on a
 * ManualResetEvent until the callback stores its result. The action then adds the IDs of
 * neighbouring cache entries as previous and next links. Errors become HTTP 500 with the exception
 * as Base64 JSON, and an empty result becomes 204.
 */
using System;
using System.Threading;
using GameAnalyticsSDK.Net;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Rennonex.Search;

namespace Rennonex.Controllers;

[ApiController]
[Route("[controller]/[action]")]
[ServiceFilter(typeof(LanguageActionFilter))]
public class MediaInfoController : Controller
{
    [HttpGet]
    public IActionResult Current()
    {
        MediaInfo info = null;
        Exception error = null;
        using var waitHandle = new ManualResetEvent(false);

        YouTubeManager.ReceiveMediaInfo((infoReceived, errorReceived) =>
        {
            info = infoReceived;
            error = errorReceived;
            waitHandle.Set();
        });

        // WaitOne has no timeout, so the request thread waits until the callback calls Set,
        // however long that takes.
        waitHandle.WaitOne();

        // A callback with neither info nor error yields 204 No Content.
        if (info == null && error == null)
            return NoContent();

        if (error != null)
        {
            return StatusCode(500, error.ToJson().ToBase64());
        }

        JObject json = info.ToJObject(ignoreNullValues:false);

        // This is the fetched item's position in the cache. Only previous is linked here, unlike
        // the id path of Get, which also adds next.
        int index = YouTubeManager.Cache.GetIndex(YouTubeManager.Cache[info.Id]);

        if (index > 0)
        {
            MediaInfoCacheItem previousItem = YouTubeManager.Cache[index - 1];
            json.Add("previous", JToken.FromObject(previousItem.MediaInfo.Id));
        }

        return Ok($"{json}".ToBase64());
    }

    [HttpGet]
    public IActionResult Get(string id, string url, bool? ignorePlaylist)
    {
        //From Cached item
        if (id.NotNullOrEmpty())
        {
            // The id path takes precedence, so url is ignored whenever id is given.
            var item = YouTubeManager.Cache[id];
            if (item == null)
                return NoContent();

            // A cached failure is returned as 500 without fetching again.
            if (item.Error != null)
            {
                return StatusCode(500, item.Error.ToJson().ToBase64());
            }

            JObject json = item.MediaInfo.ToJObject(ignoreNullValues:false);

            int index = YouTubeManager.Cache.GetIndex(item);
            int length = YouTubeManager.Cache.GetLength();

            if (index > 0)
            {
                MediaInfoCacheItem previousItem = YouTubeManager.Cache[index - 1];
                json.Add("previous", JToken.FromObject(previousItem.MediaInfo.Id));
            }

            // With 3 cached items, index 0 gets only next, index 1 gets both links, and index 2
            // gets only previous.
            if (index + 1 < length)
            {
                MediaInfoCacheItem nextItem = YouTubeManager.Cache[index + 1];
                json.Add("next", JToken.FromObject(nextItem.MediaInfo.Id));
            }

            return Ok($"{json}".ToBase64());
        }

        if (url.NotNullOrEmpty())
        {
            MediaInfo info = null;
            Exception error = null;
            using var waitHandle = new ManualResetEvent(false);
            // The URL is decoded before parsing.
            YouTubeUrl parsedUrl = YouTubeUrl.Parse(url.UrlDecode());

            // Only an explicit ignorePlaylist overrides the parsed setting; when it is absent, the
            // parsed value stays.
            if(ignorePlaylist != null)
                parsedUrl.IgnorePlaylist = ignorePlaylist.Value;

            YouTubeManager.ReceiveMediaInfo(parsedUrl, (infoReceived, errorReceived) =>
            {
                info = infoReceived;
                error = errorReceived;
                waitHandle.Set();
            });

            waitHandle.WaitOne();

            if (info == null && error == null)
                return NoContent();

            if (error != null)
            {
                return StatusCode(500, error.ToJson().ToBase64());
            }

            JObject json = info.ToJObject(ignoreNullValues:false);
            int index = YouTubeManager.Cache.GetIndex(YouTubeManager.Cache[info.Id]);

            if (index > 0)
            {
                MediaInfoCacheItem previousItem = YouTubeManager.Cache[index - 1];
                json.Add("previous", JToken.FromObject(previousItem.MediaInfo.Id));
            }

            return Ok($"{json}".ToBase64());
        }

        return NoContent();
    }

    [HttpGet]
    public IActionResult IsYouTubeUrl(string input)
    {
        try
        {
            // A null from Parse gives false; only exceptions lead to 500.
            bool isYouTubeUrl = YouTubeUrl.Parse(input) != null;
            return Ok(isYouTubeUrl);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message, ex);
            GameAnalytics.AddErrorEvent(EGAErrorSeverity.Error, "MediaInfoController.IsYouTubeUrl: " + ex.Message);
            return StatusCode(500, ex.ToJson().ToBase64());
        }
    }
}
