/*
 * Trial-license reply: status and message wrap a payload carrying product version and the trial
 * license details.
 */
using System;

namespace Rennonex.Model.KeyForge
{
    public class TrialLicenseResponse
    {
        public string status { get; set; }
        public string message { get; set; }
        public TrialData data { get; set; }
    }

    public class TrialData
    {
        public string product_version { get; set; }
        public TrialLicense license { get; set; }
    }

    public class TrialLicense
    {
        public string key { get; set; }
        public int max_activations { get; set; }
        public string status { get; set; }
        public bool is_lifetime { get; set; }
        public string type { get; set; }
        /// <summary>
        /// Typed DateTime, unlike the string expires_at in the other models, so the JSON value must
        /// parse as a date or deserialization fails.
        /// </summary>
        public DateTime expires_at { get; set; }
    }

}
