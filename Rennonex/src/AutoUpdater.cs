/*
 * Setup polls a JSON array of versions on a timer, and CheckForUpdate raises NewUpdate for the
 * first entry, in array order, whose version is above the entry assembly's, then stops.
 * DownloadUpdate fetches that update's location into a file, relays progress, and on completion
 * raises UpdateReady with the update and the file path. Failures of either step are raised through
 * Error. All events come on pool or download threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Rennonex
{
  public static class AutoUpdater
  {
    /// <summary>
    /// Held in a static field so the timer is not collected while it runs.
    /// </summary>
    private static Timer _timer;

    public static event EventError Error;
    public static event EventUpdateReady UpdateReady;
    public static event EventDownloadProgress DownloadProgress;
    public static event EventNewUpdate NewUpdate;

    public delegate void EventError(Exception error);
    public delegate void EventNewUpdate(UpdateInformation update);
    public delegate void EventUpdateReady(PackageInformation package);
    public delegate void EventDownloadProgress(DownloadProgress progress);

    /// <summary>
    /// Read only in Setup: null or not positive means a single check.
    /// </summary>
    public static TimeSpan? Period { get; set; }
    public static string DownloadFolder { get; set; }

    public static void Setup(string versionsUrl)
    {
      // A due time of zero runs the first check at once on a pool thread.
      _timer = new Timer(url => { CheckForUpdate((string)url); }, versionsUrl, TimeSpan.Zero,
                        Period.HasValue && Period.Value > TimeSpan.Zero
                            ? Period.Value
                            : Timeout.InfiniteTimeSpan);
    }

    private static void CheckForUpdate(string versionsUrl)
    {
      try
      {
        using var client = new HttpClient();
        var json = client.GetStringAsync(versionsUrl).Result;

        var versions = JArray.Parse(json);

        var currentVersion = Assembly.GetEntryAssembly().GetName().Version;

        // Order decides: with current 1.0, entries 2.0 then 1.5 give 2.0, but entries 1.5 then 2.0
        // give 1.5.
        foreach (var token in versions)
        {
          var version = token["version"]?.Value<string>();
          var url = token["location"]?.Value<string>();
          // A missing flag means not mandatory; missing notes give null.
          var mandatory = token["mandatory"]?.Value<bool>() ?? false;

          var args = token["args"]?.Value<string>();

          var notes = token["notes"] != null ? JsonConvert.DeserializeObject<Dictionary<string, string>>(token["notes"].ToString()) : null;

          var update = new UpdateInformation(version, url, args, mandatory, notes);

          if (update.Version <= currentVersion) continue;

          NewUpdate?.Invoke(update);

          break;
        }
      }
      catch (Exception e)
      {
        Error?.Invoke(e);
      }
    }

    public static void DownloadUpdate(UpdateInformation update)
    {
      var webClient = new WebClient();

      webClient.DownloadProgressChanged += (sender, args) =>
      {
        DownloadProgress?.Invoke(new DownloadProgress(args.ProgressPercentage, args.BytesReceived, args.TotalBytesToReceive));
      };

      webClient.DownloadFileCompleted += (sender, args) =>
      {
        webClient.Dispose();

        if (args.Error != null)
        {
          Error?.Invoke(args.Error);
          return;
        }

        // The tuple passed as user state at the call carries the update and its file path.
        var info = (Tuple<UpdateInformation, string>)args.UserState;
        var package = new PackageInformation(info.Item1, info.Item2);

        UpdateReady?.Invoke(package);
      };

      try
      {
        // Without DownloadFolder the system creates an empty temporary file; otherwise a random
        // name ending in .tmp is used.
        var path = string.IsNullOrEmpty(DownloadFolder) ? Path.GetTempFileName() : Path.Combine(DownloadFolder, Path.GetRandomFileName() + ".tmp");

        webClient.DownloadFileAsync(new Uri(update.Location, UriKind.Absolute), path, new Tuple<UpdateInformation, string>(update, path));
      }
      catch (Exception e)
      {
        webClient.Dispose();
        Error?.Invoke(e);
      }
    }
  }
}
