/*
 * Reads and writes application configuration. Get returns one value or all of them, and Set stores
 * only listed keys, parsing each value to its expected type.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Rennonex.Resources;

namespace Rennonex.Controllers;

[ApiController]
[Route("[controller]/[action]")]
[ServiceFilter(typeof(LanguageActionFilter))]
public class SettingsController : Controller
{
    [HttpGet]
    public IActionResult Get(string key)
    {
        try
        {
            // A null or empty key returns the whole configuration; a KeyNotFoundException becomes
            // 204 below.
            return Ok(key.NotNullOrEmpty()
                ? Configuration.GetValue<string>(key)
                : Configuration.Get());
        }
        catch (KeyNotFoundException)
        {
            return NoContent();
        }
    }

    [HttpGet]
    public IActionResult Set(string key, string value)
    {
        // A key not listed matches no case, so nothing is stored, and the action still returns
        // 200.
        switch (key)
        {
            case "VideoDownloadFolder":
            case "AudioDownloadFolder":
            case "Language":
            case "OrderBy":
                Configuration.SetValue(key, value);
                break;

            case "MaxSimultaneousDownloads":
            case "DeleteDownloadFiles":
            case "CloseButtonAction":
            case "DownloadLocationOption":
            case "LastQualityUsed":
            case "LastActionUsed":
            case "Autodownload":
            case "Theme":
            case "UiMode":
            case "LongConversionAction":
                // int.Parse throws on non-numeric text such as "abc", and that exception leaves
                // this action.
                Configuration.SetValue(key, int.Parse(value));
                break;

            case "DeleteToTrash":
            case "IgnorePlaylistReference":
            case "EnumeratePlaylistItems":
            case "TrialRequested":
            case "TrialActivated":
            case "EmbedSubtitles":
            case "SoundNotification":
            case "ToastNotification":
            case "ClearDownloads":
            case "StartWithWindows":
            case "RememberLastQualityUsed":
            case "ShowUiModeHint":
            case "ShowMessageOfDay":
            case "ShowHistory":
                // bool.Parse accepts "true" or "false" in any case and throws on other text such
                // as "1".
                Configuration.SetValue(key, bool.Parse(value));
                break;
        }

        return Ok();
    }
}
