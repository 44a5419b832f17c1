/*
 * Top-level activation reply: status text, message and a nested data payload.
 */
namespace Rennonex.Model.KeyForge
{
    public class ActivateLicenseResponse
    {
        public string status { get; set; }
        public string message { get; set; }
        public AcvtivateData data { get; set; }
    }
}
