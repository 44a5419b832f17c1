using System.Globalization;
using Microsoft.AspNetCore.Mvc.Filters;
using Rennonex.Resources;

namespace Rennonex
{
	/// <summary>Sets the request's culture, and so the language of Strings, from the Language setting.</summary>
	public class LanguageActionFilter : IActionFilter
	{
		public void OnActionExecuting(ActionExecutingContext context)
		{
			CultureInfo culture;
			try
			{
				culture = CultureInfo.GetCultureInfo(Configuration.GetValue<string>("Language"));
			}
			catch (CultureNotFoundException)
			{
				culture = CultureInfo.InvariantCulture;
			}

			CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = Strings.Culture = culture;
		}

		public void OnActionExecuted(ActionExecutedContext context)
		{
		}
	}
}
