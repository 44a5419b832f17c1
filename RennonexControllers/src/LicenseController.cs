/*
 * Exposes the license and trial workflow as GET actions that delegate to the shared
 * LicenseFactory.LicenseHelper. Status returns the helper's flags as Base64-encoded JSON. The
 * other actions change license state and, on success, notify the desktop shell through
 * ElectronHelper.IpcSend and send GameAnalytics design events. Failures return HTTP 500 with a
 * message for the client. Static AES helpers convert strings to and from Base64 ciphertext.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;
using Rennonex.Resources;
using Newtonsoft.Json.Linq;
using GameAnalyticsSDK.Net;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Linq;
using System;

namespace Rennonex.Controllers;

[ApiController]
[Route("[controller]/[action]")]
[ServiceFilter(typeof(LanguageActionFilter))]
public class LicenseController : Controller
{
    private const string RequestTrialCodeUrl = "https://rennonex.example/inapp/freetrial/request.php";
    private const string ValidateTrialUrl = "https://rennonex.example/inapp/freetrial/validate.php";
    private readonly Regex _validEmailRegex = new Regex(@"^[\w!#$%&'*+\-/=?\^_`{|}~]+(\.[\w!#$%&'*+\-/=?\^_`{|}~]+)*@((([\-\w]+\.)+[a-zA-Z]{2,4})|(([0-9]{1,3}\.){3}[0-9]{1,3}))$");

    [HttpGet]
    public IActionResult Status()
    {
        // Runs before any of the flags below are read.
        LicenseFactory.LicenseHelper.CheckGenuineness();

        Log.Debug("<==========License Summary===========>");
        Log.Debug("Key: " + (LicenseFactory.LicenseHelper.GetKey().NotNullOrEmpty() ? "[set]" : "[empty]"));
        Log.Debug($"IsPLUS: {LicenseFactory.LicenseHelper.IsPlus}");
        Log.Debug($"IsGenuine: {LicenseFactory.LicenseHelper.IsGenuine}");
        Log.Debug($"IsExpired: {LicenseFactory.LicenseHelper.IsExpired}");

        JObject json = new();
        json.Add("isGenuine", JToken.FromObject(LicenseFactory.LicenseHelper.IsGenuine));
        json.Add("isKeyExpired", JToken.FromObject(LicenseFactory.LicenseHelper.IsExpired));
        json.Add("isTrialActivated", LicenseFactory.LicenseHelper.IsTrialActivated);
        json.Add("isTrialExpired", LicenseFactory.LicenseHelper.IsTrialExpired);
        json.Add("trialRequested", Configuration.GetValue<bool>("TrialRequested"));
        json.Add("plus", JToken.FromObject(LicenseFactory.LicenseHelper.IsPlus));
        json.Add("isV6Key", LicenseFactory.LicenseHelper.IsV6Key);
        json.Add("isLifetimeLicense", LicenseFactory.LicenseHelper.IsLifetimeLicense);
        json.Add("lostKeyUrl", LicenseFactory.LicenseHelper.LostKeyUrl);
        json.Add("licenseEngine", JToken.FromObject((int)LicenseFactory.LicenseHelper.LicenseEngine));

        try
        {
            // If encoding throws, the key field is left out and the rest of the status is still
            // returned.
            json.Add("key", LicenseFactory.LicenseHelper.GetKey().ToBase64()); //<-- it may crash in some systems
        }
        catch (Exception)
        {
        }

        // licensee and trialDaysLeft appear only when a licensee name is set or at least one trial
        // day remains.
        if (LicenseFactory.LicenseHelper.LicensedTo.NotNullOrEmpty())
            json.Add("licensee", JToken.FromObject(LicenseFactory.LicenseHelper.LicensedTo));

        if (LicenseFactory.LicenseHelper.TrialDaysLeft > 0)
            json.Add("trialDaysLeft", LicenseFactory.LicenseHelper.TrialDaysLeft);

        // The whole JSON text is Base64-encoded, so the client must decode it before parsing.
        return Ok($"{json}".ToBase64());
    }

    [HttpGet]
    public IActionResult ActivateKey(string key)
    {
        // Whitespace at either end is removed; a null key stays null.
        key = key?.Trim();

        try
        {
            LicenseFactory.LicenseHelper.ActivateLicense(key);

            // The shell is notified only for the Current engine type.
            if (LicenseFactory.LicenseHelper.LicenseEngine == LicenseEngineType.Current)
                ElectronHelper.IpcSend("license-activated");

            return Ok();
        }
        catch (Exception ex)
        {
            Log.Error("LicenseController.Activatekey.Exception: " + ex.Message);
            return StatusCode(500, ex.Message);
        }
    }

    [HttpGet]
    public IActionResult ActivateTrial(string code)
    {
        try
        {
            LicenseFactory.LicenseHelper.ActivateLicense(code);

            // A code can activate without throwing yet leave TrialDaysLeft at 0 or below; that
            // case fails exactly as an exception does below.
            int final_days = LicenseFactory.LicenseHelper.TrialDaysLeft;

            if (final_days <= 0)
            {
                Log.Error("Failed to start the trial", 
                    new Exception(Strings.TrialVersionExpireMessage));

                GameAnalytics.AddDesignEvent("license:trial:activate:fail");
                return StatusCode(500, Strings.TrialVersionExpireMessage); //<==To trigger failed handler on ajax call
            }
        }
        catch (Exception)
        {
            // Any exception, whatever its message, reaches the client as the trial-expired text.
            Log.Error("Failed to start the trial", 
                new Exception(Strings.TrialVersionExpireMessage));

            GameAnalytics.AddDesignEvent("license:trial:activate:fail");            
            return StatusCode(500, Strings.TrialVersionExpireMessage); //<==To trigger failed handler on ajax call
        }

        GameAnalytics.AddDesignEvent("license:trial:activate:success");
        return Ok();
    }

    [HttpGet]
    public IActionResult GenerateTrial(string name, string email)
    {
        // The email is decoded before validation, so the regex sees @ rather than %40.
        email = email.UrlDecode();

        // Because of short-circuiting, when the name fails, reason keeps the name message and the
        // email is never checked. Validation failures return 500 without any analytics event.
        if (!ValidateName(name, out string reason) || !ValidateEmail(email, out reason))
            return StatusCode(500, reason);

        try
        {
            LicenseFactory.LicenseHelper.GenerateTrialCode(name, email);
            ElectronHelper.IpcSend("trial-activated");
        }
        catch (Exception ex)
        {
            Log.Debug("LicenseController.GenerateTrial.Exception: " + ex.Message);
            GameAnalytics.AddDesignEvent("license:trial:request:Error");
            return StatusCode(500, ex.Message);
        }

        GameAnalytics.AddDesignEvent("license:trial:request:success");        
        return Ok();
    }

    [HttpGet]
    public IActionResult Deactivate()
    {
        try
        {
            LicenseFactory.LicenseHelper.DeactivateLicense();
            ElectronHelper.IpcSend("license-deactivated");
            GameAnalytics.AddDesignEvent("license:deactivated");
        }
        catch (Exception ex)
        {
            Log.Error("LicenseController.Deactivate.Exception: " + ex.Message);
            return StatusCode(500, ex.Message);
        }

        return Ok();
    }

    [HttpGet]
    public IActionResult CheckLicenseStatus()
    {
        try
        {
            LicenseFactory.LicenseHelper.CheckGenuineness(true);
            return Ok();
        }
        catch (Exception ex)
        {
            Log.Error("LicenseController.CheckLicenseStatus.Exception: " + ex.Message);

            // Exactly "permanent" gives the permanent expiry text; any other type, including null,
            // gives the trial text.
            string reason = LicenseFactory.LicenseHelper.LicenseType == "permanent"
                ? Strings.PermanentVersionExpireMessage
                : Strings.TrialVersionExpireMessage;

            return StatusCode(500, reason);
        }
    }

    /// <summary>
    /// Accepts 1 to 60 characters: 60 passes, 61 fails as too big, and null or empty fails first.
    /// </summary>
    private bool ValidateName(string name, out string reason)
    {
        if (name.IsNullOrEmpty())
        {
            reason = Strings.LicenseNameIsEmpty;
            return false;
        }

        if (name.Length > 60)
        {
            reason = Strings.LicenseNameIsTooBig;
            return false;
        }

        reason = null;
        return true;
    }

    private bool ValidateEmail(string email, out string reason)
    {
        if (!_validEmailRegex.IsMatch(email))
        {
            reason = string.Format(Strings.LicenseNotValidEmail, email);
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// AES-encrypts the string's UTF-8 text and returns Base64. The key's UTF-8 length must be 16,
    /// 24 or 32 bytes, or setting aes.Key throws. Decrypt needs the same key and the same 16-byte
    /// IV.
    /// </summary>
    public static string Encrypt(string code, string key)
    {
        byte[] iv = new byte[16];

        byte[] array;

        using (Aes aes = Aes.Create())
        {
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = iv;

            ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

            using (MemoryStream memoryStream = new())
            {
                using (CryptoStream cryptoStream = new(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter streamWriter = new(cryptoStream))
                    {
                        streamWriter.Write(code);
                    }
                }
                // Read only after the writer and CryptoStream are disposed, which writes the final
                // padded block; ToArray still works on the now-closed MemoryStream.
                array = memoryStream.ToArray();
            }
        }

        return Convert.ToBase64String(array);
    }

    /// <summary>
    /// Reverses Encrypt. Invalid Base64 throws FormatException, and a wrong key or damaged data
    /// typically throws CryptographicException while reading.
    /// </summary>
    public static string Decrypt(string cipherText, string key)
    {
        byte[] iv = new byte[16];
        byte[] buffer = Convert.FromBase64String(cipherText);

        using (Aes aes = Aes.Create())
        {
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = iv;
            ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

            using (MemoryStream memoryStream = new(buffer))
            {
                using (CryptoStream cryptoStream = new(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader streamReader = new(cryptoStream))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }
    }
}
