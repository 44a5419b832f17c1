/*
 * Plain data holder that pairs a status string with an error object and has no logic of its own.
 */
namespace Rennonex.Model.KeyForge;

public class ValidateLicenseError
{
    public string status { get; set; }
    public Error error { get; set; }
}
