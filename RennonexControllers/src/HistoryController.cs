/*
 * Manages browsing history through HistoryManager. GetAll returns the 20 most recent entries by
 * RecordedAt, and Insert maps a posted JSON object onto a HistoryResult and saves it. Clear wipes
 * the stored history, and Get renders a view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.History;
using Backend.History.Enums;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Rennonex.Controllers;

[ApiController]
[Route("[controller]/[action]")]
[ServiceFilter(typeof(LanguageActionFilter))]
public class HistoryController : Controller {

	public IActionResult Get() {
		return View();
	}

	public IActionResult GetAll() {
		var history = HistoryManager.GetHistory();
		// If GetHistory returns null, result is also null, and that null is what gets serialized.
		var result = history?.ToArray().OrderByDescending(x => x.RecordedAt).Take(20);
		return Ok(result.ToJson(false).ToBase64());
	}

	[HttpPost]
	public ActionResult Insert([FromBody] object request) {
		var requestData = JObject.Parse(request.ToString());
		var thumbnails = JsonConvert.DeserializeObject<List<Thumbnail>>(requestData["thumbnails"].ToString());
		// The duration arrives in whole seconds and is shown as hh:mm:ss, so 3725 becomes
		// 01:02:05. hh drops whole days, so 90000 seconds shows 01:00:00.
		var duration = TimeSpan.FromSeconds(requestData["duration"].Value<int>());
		var durationFormatted = duration.ToString(@"hh\:mm\:ss");
		var type = (HistoryType)requestData["type"].Value<int>();
		// Externally typed entries send sourceUrl as a plain string, while other types send an
		// object whose url field is read. A missing sourceUrl on a non-external entry throws.
		var sourceUrl = type == HistoryType.Externally ? requestData["sourceUrl"]?.Value<string>() : requestData["sourceUrl"]["url"]?.Value<string>();
		var historyResult = new HistoryResult {
			Id = requestData["id"].Value<string>(),
			Title = requestData["title"].Value<string>(),
			Description = requestData["description"]?.Value<string>(),
			SourceUrl = sourceUrl,
			Duration = durationFormatted,
			Thumbnails = thumbnails,
			Owner = requestData["owner"]?.Value<string>(),
			ViewCount = requestData["viewCount"]?.Value<string>(),
			IsLive = requestData["isLive"].Value<bool>(),
			MediaType = type,
			NumberOfVideos = requestData["numberOfVideos"]?.Value<string>()
		};
		HistoryManager.SaveHistory(historyResult);
		return Ok();
	}

	[HttpDelete]
	public ActionResult Clear() {
		HistoryManager.ClearHistory();
		return Ok();
	}

}
