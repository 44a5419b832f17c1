/*
 * Holds the nested payload of an activation reply: product version, user name, an access token and
 * a license summary. Properties match JSON keys by name.
 */
using Newtonsoft.Json;

namespace Rennonex.Model.KeyForge
{
    public class AcvtivateData
    {
        public string product_version { get; set; }

        /// <summary>
        /// The JSON key contains a hyphen, which a C# identifier cannot, so this attribute maps it.
        /// </summary>
        [JsonProperty("activation-token")]
        public ActivationToken activation_token { get; set; }
        public string user_name { get; set; }
        public ActivateLicense license { get; set; }
        /// <summary>
        /// Starts empty, so message stays non-null when the JSON omits the key.
        /// </summary>
        public string message { get; set; } = string.Empty;
    }

    public class ActivationToken
    {
        public string access_token { get; set; }
        public string session_id { get; set; }
        public int expires_in { get; set; }
    }

    public class ActivateLicense
    {
        public string key { get; set; }
        public string type { get; set; }
        public string expires_at { get; set; }
        public int max_devices { get; set; }
        public bool is_lifetime { get; set; }
    }

}
