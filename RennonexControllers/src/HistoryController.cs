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
		var result = history?.ToArray().OrderByDescending(x => x.RecordedAt).Take(20);
		return Ok(result.ToJson(false).ToBase64());
	}

	[HttpPost]
	public ActionResult Insert([FromBody] object request) {
		var obj = JObject.Parse(request.ToString());
		var thumbnails = JsonConvert.DeserializeObject<List<Thumbnail>>(obj["thumbnails"].ToString());
		var duration = TimeSpan.FromSeconds(obj["duration"].Value<int>());
		var durationFormatted = duration.ToString(@"hh\:mm\:ss");
		var type = (HistoryType)obj["type"].Value<int>();
		var sourceUrl = type == HistoryType.Externally ? obj["sourceUrl"]?.Value<string>() : obj["sourceUrl"]["url"]?.Value<string>();
		var historyResult = new HistoryResult {
			Id = obj["id"].Value<string>(),
			Title = obj["title"].Value<string>(),
			Description = obj["description"]?.Value<string>(),
			SourceUrl = sourceUrl,
			Duration = durationFormatted,
			Thumbnails = thumbnails,
			Owner = obj["owner"]?.Value<string>(),
			ViewCount = obj["viewCount"]?.Value<string>(),
			IsLive = obj["isLive"].Value<bool>(),
			MediaType = type,
			NumberOfVideos = obj["numberOfVideos"]?.Value<string>()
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
