/*
 * Holds an activation token string together with the time it expires.
 */
namespace Rennonex.Model.KeyForge
{
    public class ActivationTokenInfo
    {
        public string ActivationToken { get; set; }
        public DateTime TokenExpiryTime { get; set; }
    }
}
