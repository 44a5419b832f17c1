/*
 * Carries an error as a code string and a message string.
 */
namespace Rennonex.Model.KeyForge
{
    public class Error
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}
