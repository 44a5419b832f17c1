/*
 * Offers one DELETE action that has CacheManager delete the cache, then answers 200.
 */
using Microsoft.AspNetCore.Mvc;

namespace Rennonex.Controllers;

[ApiController]
[Route("[controller]/[action]")]
[ServiceFilter(typeof(LanguageActionFilter))]
public class CacheController : Controller {

	[HttpDelete]
	public ActionResult Delete() {
		CacheManager.DeleteCache();
		return Ok();
	}

}
