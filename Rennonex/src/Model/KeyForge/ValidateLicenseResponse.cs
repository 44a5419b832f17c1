/*
 * Data shapes for a license validation reply, filled through Newtonsoft.Json: a status and message
 * wrap a data object that holds license details, an activation token, and user and product
 * strings.
 */
using Newtonsoft.Json;

namespace Rennonex.Model.KeyForge{
	public class ValidateLicenseResponse{
		public string status { get; set; }
		public string message { get; set; }
		public ValidateData data { get; set; }
	}

	public class ValidateData{
		public ValidateLicense license { get; set; }
		/// <summary>
		/// The JSON key contains a hyphen, which a C# identifier cannot, so this attribute maps it
		/// onto the property.
		/// </summary>
		[JsonProperty("activation-token")]
		public ValidateToken activationtoken { get; set; }
		public string user_name { get; set; }
		public string product_version { get; set; }
	}
	
	public class ValidateToken{
		public string access_token { get; set; }
		public int expires_in { get; set; }
	}
	
	public class ValidateLicense{
		public string key { get; set; }
		public string type { get; set; }
		public string expires_at { get; set; }
		public int max_devices { get; set; }
		public bool is_lifetime { get; set; }
	}
}
