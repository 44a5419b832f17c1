/*
 * Tracks the application's license state through TurboActivate. Init calls CheckGenuineness to
 * cache the genuineness result and the key's name, expiry and version features. If configuration
 * says a trial was started, Init also starts the trial and records the remaining days. The cached
 * static fields, together with a live activation check, feed IsGenuine, IsTrialActivated and
 * IsPlus, which GetAppTitle uses to pick the title. Revocation checks fetch the key's details from
 * a web service and read its revoked flag.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using wyDay.TurboActivate;

namespace Rennonex;

public static class LicenseHelper
{

  private const string GetPKeyDetailsUrlFormat = "https://license.example/inapp/paddle/limelmwrapper.php?pkey={0}";

  public static uint? TrialDaysLeft;
  internal static IsGenuineResult GenuineResult;

  internal static DateTime? KeyExpirationDate;

  private static TurboActivate _turboInstance;

  public static TurboActivate TurboActivate
  {
    get
    {
      // Created lazily on first access and reused by every member afterwards.
      _turboInstance ??= new TurboActivate("YOUR_TURBOACTIVATE_VERSION_GUID", null);
      return _turboInstance;
    }
  }

  public static bool IsGenuine
  {
    get
    {
      // An internet error still counts as genuine, so an offline machine keeps Plus while the key
      // is activated locally; an expired key overrides all of this.
      var isGenuine = (GenuineResult == IsGenuineResult.Genuine ||
             GenuineResult == IsGenuineResult.GenuineFeaturesChanged ||
             GenuineResult == IsGenuineResult.InternetError)
           &&
           TurboActivate.IsActivated();
      if (isGenuine && IsExpired)
        isGenuine = false;
      return isGenuine;
    }
  }

  public static string LicensedTo { get; private set; }

  /// <summary>
  /// A null expiry, for example when the expires feature could not be read, means never expired.
  /// </summary>
  public static bool IsExpired => KeyExpirationDate != null && DateTime.Now > KeyExpirationDate;
  public static bool IsTrialActivated => TrialDaysLeft != null && !IsTrialExpired;
  /// <summary>
  /// A null count is not expired, so IsTrialActivated stays false until a trial day count has been
  /// read.
  /// </summary>
  public static bool IsTrialExpired => TrialDaysLeft == 0;

  public static bool IsPlus => (IsGenuine || IsTrialActivated);
  public static bool IsV6Key { get; private set; }
  public static bool IsLifetimeLicense { get; private set; }

  public static void Init()
  {
    try
    {
      CheckGenuineness();

      if (Configuration.GetValue<bool>("TrialActivated"))
      {
        var taFlags = TA_Flags.TA_SYSTEM | TA_Flags.TA_VERIFIED_TRIAL;
        TurboActivate.UseTrial(taFlags, null);
        TrialDaysLeft = TurboActivate.TrialDaysRemaining(taFlags);
        // The reported remaining days are capped at seven, e.g. 14 remaining becomes 7.
        if (TrialDaysLeft > 7)
          TrialDaysLeft = 7;
      }
    }
    catch (TurboActivateException e)
    {
      Log.Warning(e.Message, e);
    }
    catch (Exception e)
    {
      Log.Warning(e.Message, e);
    }
    Log.Info("License: " + (IsGenuine ? "PLUS" : "FREE"), null);
    Log.Info($"Trial activated: {IsTrialActivated}", null);
  }

  public static void Deactivate()
  {
    TurboActivate.Deactivate(true);
  }

  public static void CheckGenuineness()
  {
    // Set before the feature reads, so this result stays cached even when a feature lookup below
    // fails.
    GenuineResult = TurboActivate.IsGenuine();

    try
    {
      var nameValue = TurboActivate.GetFeatureValue("name");
      LicensedTo = DecodeName(nameValue);

      var expiresValue = TurboActivate.GetFeatureValue("expires");
      KeyExpirationDate = DateTime.Parse(expiresValue, CultureInfo.InvariantCulture);
      // An expiry more than 36500 days from now counts as a lifetime license.
      IsLifetimeLicense = KeyExpirationDate.Value.Subtract(DateTime.UtcNow) > TimeSpan.FromDays(36500);

      var version = TurboActivate.GetFeatureValue("version");

      IsV6Key = version.NotNullOrEmpty() && version.Equals("6");
    }
    catch (TurboActivateException)
    {
      // A failed feature lookup stops the reads here, leaving the later fields at their previous
      // values; other exceptions propagate to the caller, which Init catches.
      return;
    }
  }

  internal static string GetAppTitle(bool includeLicenseHolder = false)
  {
    string appTitle = null;

    if (IsGenuine)
    {
      appTitle = "Rennonex Plus";
      if (includeLicenseHolder)
        appTitle += " - licensed to " + LicensedTo;
    }
    else if (IsTrialActivated)
    {
      appTitle = "Rennonex Plus Trial";
      if (includeLicenseHolder)
        appTitle += $" ({TrialDaysLeft} days left)";
    }
    else
    {
      appTitle = "Rennonex";
    }

    return appTitle;
  }

  private static readonly Regex NameEncodingRegex = new Regex(@"(?:\d{1,5})");

  private static string DecodeName(string encodedName)
  {
    // Each run of one to five digits is read as a character code; e.g. "72 105 33" becomes
    // "&#72;&#105;&#33;", which HTML decoding turns into "Hi!".
    var matches = NameEncodingRegex.Matches(encodedName);

    // Fewer than three digit runs means the name is taken as plain text and returned unchanged.
    if (matches.Count < 3)
      return encodedName;

    var builder = new StringBuilder(encodedName.Length + (matches.Count * 3));

    foreach (var match in matches)
    {
      builder.AppendFormat("&#{0};", match);
    }

    return WebUtility.HtmlDecode(builder.ToString());
  }

  private static string GetProductKeyDetails(string pKey)
  {
    var resultStr = HttpClientEx.GetString(string.Format(GetPKeyDetailsUrlFormat, pKey), "GET", string.Empty, null);
    if (string.IsNullOrEmpty(resultStr))
      throw new WebException("No data received");

    // The reply arrives wrapped in a callback; trimming the closing parenthesis and any leading
    // characters found in the callback name leaves the JSON object.
    return resultStr.TrimEnd(')').TrimStart("jsonLimeLMApi(".ToCharArray());
  }

  public static bool IsProductKeyRevoked(string pKey)
  {
    var pKeyDetails = GetProductKeyDetails(pKey);
    var jObj = JObject.Parse(pKeyDetails);
    // A missing revoked field counts as not revoked.
    return jObj["pkey"]["revoked"] != null && jObj["pkey"]["revoked"].Value<bool>();
  }

  public static bool IsProductKeyRevoked()
  {
    try
    {
      return IsProductKeyRevoked(TurboActivate.GetPKey());
    }
    catch
    {
      // Any failure, including a missing key or a network or parse error, reports the key as not
      // revoked.
      return false;
    }
  }

  public static void UseTrial()
  {
    var taFlags = TA_Flags.TA_SYSTEM | TA_Flags.TA_VERIFIED_TRIAL;
    TurboActivate.UseTrial(taFlags, null);
    TrialDaysLeft = TurboActivate.TrialDaysRemaining(taFlags);

    if (TrialDaysLeft > 7)
      TrialDaysLeft = 7;
  }

  internal static bool CheckForTrialExpired()
  {
    var taFlags = TA_Flags.TA_SYSTEM | TA_Flags.TA_VERIFIED_TRIAL;
    // Reads the remaining count without starting the trial and without the seven-day cap.
    TrialDaysLeft = TurboActivate.TrialDaysRemaining(taFlags);

    return IsTrialExpired;
  }
}
