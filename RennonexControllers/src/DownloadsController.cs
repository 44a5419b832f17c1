/*
 * Lets the front end create and control downloads. New resolves media metadata through
 * YouTubeManager and queues the matching kind of download. The other actions look a download up by
 * Guid in DownloadManager.DownloadsFlatten and then retry, pause, resume, stop, remove, delete,
 * play, open or copy it. Responses are serialized with ToJson and ToBase64, and most actions log a
 * caught exception and return it encoded with a 500. PlayFile and OpenFolder act only on completed
 * downloads whose path still exists, and reach the desktop through Electron's shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElectronNET.API;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Rennonex.Model;

namespace Rennonex.Controllers;

[ApiController]
[Route("[controller]/[action]")]
[ServiceFilter(typeof(LanguageActionFilter))]
public class DownloadsController : ControllerBase {

	[HttpPost]
	public IActionResult New([FromBody] object request) {
		try {
			// The body arrives as a raw object and is parsed again. The keys id, type, action, aq
			// and vq are read without null checks, so a missing one throws and ends in the 500
			// branch; the remaining keys are optional.
			var requestData = JObject.Parse(request.ToString());
			var requestDownloadObject = new RequestNewDownloadObject {
				MediaId = requestData["id"].Value<string>(),
				MediaType = (MediaType)requestData["type"].Value<int>(),
				Action = (DesiredAction)requestData["action"].Value<int>(),
				AudioQuality = (AudioQuality)requestData["aq"].Value<int>(),
				VideoQuality = (VideoQuality)requestData["vq"].Value<int>(),
				Folder = requestData["folder"]?.Value<string>(),
				FileName = requestData["filename"]?.Value<string>(),
				AudioTrackId = requestData["audioTrackId"]?.Value<string>(),
				AudioTrackItag = requestData["audioTrackItag"]?.Value<string>(),
				SubtitleIds = requestData["subtitleIds"] != null ? (requestData["subtitleIds"]?.Values<string>()).ToList() : new List<string>(),
				PlaylistItems = requestData["playlistItems"] != null ? (requestData["playlistItems"]?.Values<string>()).ToList() : new List<string>()
			};
			MediaInfo mediaInfo = null;
			Exception error = null;
			// ReceiveMediaInfo reports through a callback. The request thread blocks on this event
			// until the callback stores the metadata or error and sets it. WaitOne has no timeout,
			// so the request stays blocked until the callback fires.
			using var waitHandle = new ManualResetEvent(false);
			YouTubeManager.ReceiveMediaInfo(requestDownloadObject.MediaId,requestDownloadObject.MediaType,(mediaInfoReceived,errorReceived) => {
				mediaInfo = mediaInfoReceived;
				error = errorReceived;
				waitHandle.Set();
			});
			waitHandle.WaitOne();
			if (error != null) return StatusCode(500,error.ToJson(false).ToBase64());
			// mediaInfo is cast to the subclass that matches the requested MediaType, so the
			// metadata returned for a given type must be that subclass.
			Model.Download download = null;
			if (requestDownloadObject.MediaType == MediaType.Video) download = DownloadManager.AddNewVideoDownload((VideoInfo)mediaInfo,requestDownloadObject);
			if (requestDownloadObject.MediaType == MediaType.Playlist) download = DownloadManager.AddNewPlaylistDownload((PlaylistInfo)mediaInfo,requestDownloadObject);
			if (requestDownloadObject.MediaType == MediaType.Channel) download = DownloadManager.AddNewChannelDownload((ChannelInfo)mediaInfo,requestDownloadObject);
			DownloadManager.LaunchDownload(download);
			return Ok(download.ToJson(false).ToBase64());
		}
		catch (IgnoreMeException) {
			return NoContent();
		}
		catch (Exception exception) {
			Log.Error(exception.Message,exception);
			return StatusCode(500,exception.ToJson(false).ToBase64());
		}
	}

	[HttpPost]
	public IActionResult Retry([FromBody] string[] ids) {
		try {
			// Ids are handled in order. A malformed Guid throws, stops the loop with earlier ids
			// already relaunched, and returns 500. Unknown ids and active downloads are skipped.
			foreach (var id in ids) {
				var downloadId = Guid.Parse(id);
				// SingleOrDefault expects ids to be unique in the flattened list, and a duplicate
				// id throws.
				var download = DownloadManager.DownloadsFlatten.SingleOrDefault(d => d.Id == downloadId);
				if (download != null && !download.IsActive) DownloadManager.LaunchDownload(download);
			}
		}
		catch (IgnoreMeException) {
			return NoContent();
		}
		catch (Exception exception) {
			Log.Error(exception.Message,exception);
			return StatusCode(500,exception.ToJson(false).ToBase64());
		}
		return Ok();
	}

	[HttpGet]
	public IActionResult Get() {
		return Ok(DownloadManager.DownloadsToView().ToArray().ToJson(false).ToBase64());
	}

	[HttpGet]
	public IActionResult GetLatest(MediaType mediaType) {
		// For Video this picks the newest download that is still active; for Playlist or Channel
		// it picks the newest in any state. Any other type, or no match, leaves lastDownload null,
		// and that null is still serialized.
		var downloads = DownloadManager.DownloadsToView().ToArray();
		Model.Download lastDownload = null;
		switch (mediaType) {
		case MediaType.Video:
			lastDownload = downloads.OrderByDescending(x => x.Timestamp).FirstOrDefault(y => y.IsActive);
			break;
		case MediaType.Playlist:
		case MediaType.Channel:
			lastDownload = downloads.OrderByDescending(x => x.Timestamp).FirstOrDefault();
			break;
		}
		return Ok(lastDownload.ToJson(false).ToBase64());
	}

	[HttpPost]
	public IActionResult Status([FromBody] string[] ids) {
		// The method returns 204 when DownloadManager.Downloads is empty, before any id is parsed.
		if (DownloadManager.Downloads.Count == 0) return NoContent();
		// guids is lazy, so the ids are parsed again inside the Where for each download checked.
		// Results follow DownloadsFlatten order, and ids that match no download are dropped.
		var guids = ids.Select(Guid.Parse);
		var updated = DownloadManager.DownloadsFlatten.Where(d => guids.Contains((d.Id))).ToList();
		var resultSerialized = new List<Dictionary<string,object>>(updated.Count);
		foreach (var download in updated) {
			// Every entry carries id and numeric status. Downloading adds progress and the
			// formatted rate, Merging adds progress, and Recording adds size plus the Duration
			// reached through As<VideoDownload>() and As<StreamRecordingTask>().
			switch (download.Status) {
			case DownloadStatus.Downloading:
				resultSerialized.Add(new Dictionary<string,object>() {
					{"id",download.Id.ToString()},
					{"status",(int)download.Status},
					{"progress",download.Progress},
					{"rate",download.Rate.AsTransferRate()}
				});
				break;
			case DownloadStatus.Recording:
				resultSerialized.Add(new Dictionary<string,object>() {
					{"id",download.Id.ToString()},
					{"status",(int)download.Status},
					{"size",download.Size},
					{"duration",download.As<VideoDownload>().DownloadTask.As<StreamRecordingTask>().Duration}
				});
				break;
			case DownloadStatus.Merging:
				resultSerialized.Add(new Dictionary<string,object>() {
					{"id",download.Id.ToString()},
					{"status",(int)download.Status},
					{"progress",download.Progress}
				});
				break;
			default:
				resultSerialized.Add(new Dictionary<string,object>() {
					{"id",download.Id.ToString()},
					{"status",(int)download.Status}
				});
				break;
			}
		}
		return Ok(resultSerialized.ToJson(false).ToBase64());
	}

	[HttpGet]
	public async Task<IActionResult> PlayFile(string id) {
		// This Guid.Parse is outside any try, so a malformed id is not turned into the encoded 500
		// by this action.
		var downloadId = Guid.Parse(id);
		var download = DownloadManager.DownloadsFlatten.SingleOrDefault(d => d.Id == downloadId);
		// The file opens only for a completed download whose file still exists, and every case
		// answers 204.
		if (download != null && download.Status == DownloadStatus.Completed && FileSystem.FileOrDirectoryExists(download.FileName)) {
			await Electron.Shell.OpenPathAsync(download.FileName);
		}
		return NoContent();
	}

	[HttpGet]
	public IActionResult Remove(string id) {
		try {
			var downloadId = Guid.Parse(id);
			var downloads = DownloadManager.DownloadsFlatten.ToList();
			// A missing id is not an error, and the action still answers 200.
			var download = downloads.SingleOrDefault(d => d.Id == downloadId);
			if (download != null) DownloadManager.Remove(download);
		}
		catch (Exception exception) {
			Log.Error(exception.Message,exception);
			return StatusCode(500,exception.ToJson(false).ToBase64());
		}
		return Ok();
	}

	[HttpGet]
	public IActionResult Delete(string id) {
		try {
			var downloadId = Guid.Parse(id);
			var downloads = DownloadManager.DownloadsFlatten.ToList();
			var download = downloads.SingleOrDefault(d => d.Id == downloadId);
			if (download != null) {
				// An inactive download goes to DownloadManager.Delete, while an active one is only
				// passed to Remove.
				if (!download.IsActive) DownloadManager.Delete(download);
				else DownloadManager.Remove(download);
			}
		}
		catch (Exception exception) {
			Log.Error(exception.Message,exception);
			return StatusCode(500,exception.ToJson(false).ToBase64());
		}
		return Ok();
	}

	[HttpGet]
	public IActionResult Pause(string id) {
		try {
			var downloadId = Guid.Parse(id);
			var download = DownloadManager.DownloadsFlatten.SingleOrDefault(d => d.Id == downloadId);
			// Pause applies only to active downloads and Resume only to inactive ones. A request
			// on a download in the other state does nothing and still answers 200.
			if (download != null && download.IsActive) download.Pause();
		}
		catch (Exception exception) {
			Log.Error(exception.Message,exception);
			return StatusCode(500,exception.ToJson(false).ToBase64());
		}
		return Ok();
	}

	[HttpGet]
	public IActionResult Resume(string id) {
		try {
			var downloadId = Guid.Parse(id);
			var download = DownloadManager.DownloadsFlatten.SingleOrDefault(d => d.Id == downloadId);
			if (download != null && !download.IsActive) download.Start();
		}
		catch (Exception exception) {
			Log.Error(exception.Message,exception);
			return StatusCode(500,exception.ToJson(false).ToBase64());
		}
		return Ok();
	}

	[HttpGet]
	public async Task<IActionResult> OpenFolder(string id) {
		var downloadId = Guid.Parse(id);
		var download = DownloadManager.DownloadsFlatten.SingleOrDefault(d => d.Id == downloadId);
		if (download != null && download.Status == DownloadStatus.Completed && FileSystem.FileOrDirectoryExists(download.FileName)) {
			// A playlist opens FileName itself, and any other media type opens the directory that
			// contains FileName.
			await Electron.Shell.OpenPathAsync(download.MediaType == MediaType.Playlist ? download.FileName : Path.GetDirectoryName(download.FileName));
		}
		return NoContent();
	}

	[HttpGet]
	public IActionResult Stop(string id) {
		try {
			var downloadId = Guid.Parse(id);
			var download = DownloadManager.DownloadsFlatten.SingleOrDefault(d => d.Id == downloadId);
			if (download != null && download.IsActive) download.Stop();
		}
		catch (Exception exception) {
			Log.Error(exception.Message,exception);
			return StatusCode(500,exception.ToJson(false).ToBase64());
		}
		return Ok();
	}

	[HttpGet]
	public IActionResult CopyUrl(string id) {
		try {
			var downloadId = Guid.Parse(id);
			var download = DownloadManager.DownloadsFlatten.SingleOrDefault(d => d.Id == downloadId);
			// Only a non-empty SourceUrl is written to the clipboard through Electron.
			if (download != null && download.SourceUrl.NotNullOrEmpty()) Electron.Clipboard.WriteText(download.SourceUrl);
		}
		catch (Exception exception) {
			Log.Error(exception.Message,exception);
			return StatusCode(500,exception.ToJson(false).ToBase64());
		}
		return Ok();
	}

}
