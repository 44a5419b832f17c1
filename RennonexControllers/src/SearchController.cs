/*
 * Exposes YouTube search, query suggestions and trending lists as GET actions. Results come back
 * as Base64-encoded JSON, with 204 when there are none. Failures return 500 with the exception as
 * Base64 JSON, after being logged and sent to GameAnalytics.
 */
using System;
using GameAnalyticsSDK.Net;
using Microsoft.AspNetCore.Mvc;
using Rennonex.Search;

namespace Rennonex.Controllers;

[ApiController]
[Route("[controller]/[action]")]
[ServiceFilter(typeof(LanguageActionFilter))]
public class SearchController : ControllerBase
{
    private const string _Suggest_Query = @"http://suggestqueries.google.com/complete/search?client=youtube&ds=yt&client=firefox&q={0}";

    [HttpGet]
    public IActionResult Get(string query, SearchType type, bool fromCache)
    {
        try
        {
            var results = YouTubeManager.Search(query, type, fromCache);

            if (results.IsEmpty())
                return NoContent();

            return Ok(results.ToJson().ToBase64());
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message, ex);
            GameAnalytics.AddErrorEvent(EGAErrorSeverity.Error, "SearchController.Get: " + ex.Message);
            return StatusCode(500, ex.ToJson().ToBase64());
        }
    }

    [HttpGet]
    public IActionResult AutoCompleteSearch(string inputText)
    {
        try
        {
            // The input is escaped for the query string, and a null input becomes an empty query.
            var url = string.Format(_Suggest_Query, Uri.EscapeDataString(inputText ?? string.Empty));
            var result = HttpClientEx.GetString(url);
            // The raw response text is itself serialized to JSON before Base64 encoding.
            return Ok(result.ToJson().ToBase64());
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message, ex);
            GameAnalytics.AddErrorEvent(EGAErrorSeverity.Error, "SearchController.AutoCompleteSearch: " + ex.Message);
            return StatusCode(500, ex.ToJson().ToBase64());
        }
    }

    [HttpGet]
    public IActionResult Trends(int type)
    {
        try
        {
            // While this static flag is set, a new request is rejected with 503 instead of
            // starting another trend fetch.
            if (YouTubeHtmlSearch.IsFetchingTrends)
            {
                return StatusCode(503, string.Empty);
            }

            var results = new YouTubeHtmlSearch().FetchTrends((SearchType)type);

            if (results.IsEmpty())
                return NoContent();

            return Ok(results.ToJson().ToBase64());
        }
        catch (Exception ex)
        {
            // The flag is cleared on failure so that a failed fetch does not leave later requests
            // stuck at 503.
            YouTubeHtmlSearch.IsFetchingTrends = false;
            Log.Error(ex.Message, ex);
            GameAnalytics.AddErrorEvent(EGAErrorSeverity.Error, "SearchController.Trends: " + ex.Message);
            return StatusCode(500, ex.ToJson().ToBase64());
        }
    }
}
