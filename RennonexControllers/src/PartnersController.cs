/*
 * Returns 204 No Content for Index, whatever enable is.
 */
using Microsoft.AspNetCore.Mvc;

namespace Rennonex.Controllers;

public class PartnersController : Controller
{
    [HttpGet]
    public IActionResult Index(bool enable)
    {
        return NoContent();
    }
}
