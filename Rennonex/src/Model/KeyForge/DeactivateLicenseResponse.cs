/*
 * Deactivation reply: status and message wrap a payload with product version, device id and a
 * license summary.
 */
namespace Rennonex.Model.KeyForge
{
    public class DeactivateLicenseResponse
    {
        public string status { get; set; }
        public string message { get; set; }
        public DeactivateData data { get; set; }
    }

    public class DeactivateData
    {
        public string product_version { get; set; }
        public DeactivateLicense license { get; set; }
        public string device_id { get; set; }
    }

    public class DeactivateLicense
    {
        public string key { get; set; }
        public string type { get; set; }
        public bool is_lifetime { get; set; }
        public string expires_at { get; set; }
        /// <summary>
        /// Named max_activations to match its JSON key, whereas the activation model uses
        /// max_devices.
        /// </summary>
        public int max_activations { get; set; }
    }

}
