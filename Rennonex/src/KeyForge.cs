/*
 * Manages a per-user software licence against a remote licensing service, and keeps a cache of its
 * state in the current user's registry. CheckServerHealth sets IsServerHealthy. Activation,
 * deactivation, validation and trial requests all check that flag before contacting the server, so
 * callers run the health check first. Activation and validation store the licence key, an
 * activation token with a local renewal time, and a snapshot of expiry, type, holder, lifetime
 * flag and product version. The status properties such as IsGenuine and IsPlus are computed from
 * that snapshot. ValidateLicense reuses the cached snapshot until the renewal time passes, and
 * MigrateLegacyDeviceId moves an activation from an older device identifier to a hardware-derived
 * v2 one.
 */
using GameAnalyticsSDK.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using Rennonex.Model.KeyForge;

namespace Rennonex
{
    public class KeyForge
    {
        #region Constructors
        /// <summary>
        /// Sent as the Host header on requests to the licensing service; it matches the host inside
        /// _licenseURL.
        /// </summary>
        private static string HOST = "licensing.example";

        /// <summary>
        /// Shared headers for the JSON POST requests (activate, deactivate, trial, migration). The
        /// dictionary is static, so every instance sends the same one, and it must not be changed
        /// for a single request.
        /// </summary>
        private static Dictionary<string, string> HEADER = new Dictionary<string, string>()
        {
            { "Content-Type", "application/json" },
            { "Host" , HOST }
        };

        private string _access_token = null;
        private string _processor_id = null;
        private string _ip_address = null;
        private string _mac_address = null;
        private string _device_id = null;
        private string _license_key = null;
        private string ACTIVATIONTOKEN = string.Empty;
        private string TOKENRENEWALTIME = string.Empty;
        private DateTime _token_expires_in;
        private DateTime? _license_expires_at = new DateTime();
        private string _license_type = null;
        private string _licensed_to = string.Empty;

        /// <summary>
        /// Static lock, so validations from any instance run one at a time and do not interleave
        /// their reads and writes of the stored token and snapshot.
        /// </summary>
        private static readonly object _lockValidateFunc = new Object();
        /// <summary>
        /// Guards the migration together with the static flag below. Migration is therefore
        /// attempted at most once per process across all instances, unless it is postponed for an
        /// unhealthy server, which clears the flag again.
        /// </summary>
        private static readonly object _lockDeviceIdMigration = new Object();
        private static bool _deviceIdMigrationAttempted = false;
        #endregion

        #region Private members & Properties

        /// <summary>
        /// Base address: each endpoint path is formatted into {0}, so api/licenses/validate becomes
        /// the full validate URL.
        /// </summary>
        private const string _licenseURL = "https://licensing.example/{0}";
        private const string PRODUCTUUID = "<PRODUCT_UUID>";
        /// <summary>
        /// Names of the values under the per-user registry key that holds the cached licence state.
        /// </summary>
        private const string LICENSEKEY = "LicenseKey";
        private const string DEVICEIDKEY = "DeviceId";
        private const string DEVICEIDVERSIONKEY = "DeviceIdVersion";
        /// <summary>
        /// A stored DeviceId counts as current only when DeviceIdVersion equals this and the id
        /// starts with DEVICEID_V2_PREFIX. Anything else is treated as legacy by
        /// MigrateLegacyDeviceId.
        /// </summary>
        private const string CURRENT_DEVICEID_VERSION = "2";
        private const string DEVICEID_V2_PREFIX = "v2-";
        private const string ACTIVATIONTOKENKEY = "ActivationToken";
        private const string TOKENRENEWALTIMEKEY = "TokenRenewalTime";
        private const string LICENSEEXPIREATKEY = "ExpireAt";
        private const string LICENSETYPEKEY = "Type";
        private const string PVERSIONKEY = "PVersion";
        private const string ISLIFETIMELICENSEKEY = "IsLifetime";
        private const string LICENSEDTOKEY = "LicensedTo";
        /// <summary>
        /// Format for dates written locally (token renewal time and licence expiry). It is
        /// culture-invariant and has no offset, so the first, exact step of TryParseStoredDate
        /// reads it back.
        /// </summary>
        private const string STORED_DATE_FORMAT = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// Format of dates returned by the server: month first, day and hour without required
        /// leading zeros, 12-hour clock with AM/PM, parsed with the invariant culture.
        /// </summary>
        private const string SERVER_DATE_FORMAT = "M/d/yyyy h:mm:ss tt";
        private const string _loginKeyforge = "api/login";
        private const string _generateLicense = "api/licenses/generate";
        private const string _activateLicense = "api/licenses/activate";
        private const string _UpgradeLicense = "api/licenses/upgrade";
        private const string _validateLicense = "api/licenses/validate";
        private const string _deactivateLicense = "api/licenses/deactivate";
        private const string _serverHealth = "/api/health";
        /// <summary>
        /// The product UUID is formatted into these two paths before the result is placed into
        /// _licenseURL.
        /// </summary>
        private const string _lostKey = "{0}/lost-key";
        private const string _processor = "api/{0}/processor";
        private const string _ifconfigAPI = @"http://ifconfig.me/ip";

        /// <summary>
        /// Sends a GET to the product's processor endpoint with only the Host header and returns
        /// the raw body. GetTTLInterval parses this body for the token time-to-live.
        /// </summary>
        public string GetLicenseProcessorEngine()
        {
            Dictionary<string, string> _headersLicense = new Dictionary<string, string>()
            {
                { "Host", HOST }
            };
            string response = HttpClientEx.GetString(ProcessorLicenseURL, "GET", string.Empty, _headersLicense);
            return response;
        }

        /// <summary>
        /// Each endpoint URL is rebuilt from _licenseURL on every read; nothing is cached.
        /// </summary>
        private string LoginKeyforge
        {
            get { return string.Format(_licenseURL, _loginKeyforge); }
        }

        private string GenerateTrialLicenseURL
        {
            get { return string.Format(_licenseURL, _generateLicense); }
        }

        private string ActivateLicenseURL
        {
            get { return string.Format(_licenseURL, _activateLicense); }
        }

        private string UpgradeLicenseURL
        {
            get { return string.Format(_licenseURL, _UpgradeLicense); }
        }

        private string ValidateLicenseURL
        {
            get { return string.Format(_licenseURL, _validateLicense); }
        }

        private string DeactivateLicenseURL
        {
            get { return string.Format(_licenseURL, _deactivateLicense); }
        }

        private string ServerHealthURL
        {
            get
            {
                return string.Format(_licenseURL, _serverHealth);
            }
        }

        public string LostKeyUrl
        {
            get { return string.Format(_licenseURL, string.Format(_lostKey, PRODUCTUUID)); }
        }

        private string ProcessorLicenseURL
        {
            get { return string.Format(_licenseURL, string.Format(_processor, PRODUCTUUID)); }
        }

        // If we have stored data already, then retrieve it.
        // If we don't, then we wait for a "set".
        private string License_Key
        {
            // While the cached key is null or empty, every read goes back to storage. So an absent
            // key costs a registry read on each access, and DeleteLicenseKey empties the field to
            // force a reload.
            get
            {
                if (string.IsNullOrEmpty(_license_key))
                    _license_key = AccessLicenseKey();

                return _license_key;
            }
            set { _license_key = value; }
        }
        /// <summary>
        /// The backing field starts as DateTime.MinValue rather than null. IsGenuine and IsExpired
        /// treat MinValue as unset, and DeleteLicenseProperties resets to the same value.
        /// </summary>
        public DateTime? LicenseExpiresAt
        {
            get { return _license_expires_at; }
            set { _license_expires_at = value; }
        }
        public string LicenseType
        {
            get { return _license_type; }
            set { _license_type = value; }
        }

        public string LicensedTo
        {
            get { return _licensed_to;  }
            set { _licensed_to = value; }
        }

        public bool IsGenuine
        {
            // True only for a "permanent" type whose expiry is set, is not MinValue, and still
            // lies in the future by local time.
            get => LicenseType == "permanent" && LicenseExpiresAt.HasValue && LicenseExpiresAt.Value != DateTime.MinValue && LicenseExpiresAt.Value > DateTime.Now;
        }

        public int TrialDaysLeft
        {
            get
            {
                // Needs LicenseExpiresAt to hold a value, since .Value on null throws. Partial
                // days round up: 2.1 days left gives 3 and 0.2 gives 1. Any past expiry gives a
                // ceiling of zero or below, which Math.Max turns into 0, and the unset MinValue
                // also ends at 0.
                TimeSpan result = LicenseExpiresAt.Value - DateTime.Now;
                int days = Convert.ToInt32(Math.Ceiling(result.TotalDays));
                return Math.Max(0, days);
            }
        }

        public bool IsExpired
        {
            get { 
                // Reading License_Key may load the key from storage. Without a key, or with an
                // unset expiry, the licence never counts as expired.
                return !string.IsNullOrEmpty(License_Key) && LicenseExpiresAt.HasValue && LicenseExpiresAt.Value != DateTime.MinValue && DateTime.Now > LicenseExpiresAt.Value; 
            }
        }

        /// <summary>
        /// Built on TrialDaysLeft, so it is also true when the expiry is the unset MinValue.
        /// </summary>
        public bool IsTrialExpired => TrialDaysLeft <= 0;

        /// <summary>
        /// A trial counts only with type "trial" and at least one rounded-up day left.
        /// </summary>
        public bool IsTrialActivated => LicenseType == "trial" && !IsTrialExpired;

        public bool IsPlus => IsGenuine || IsTrialActivated;

        /// <summary>
        /// A prefix test on the stored product version, so "6" and "6.1" qualify, as does any other
        /// version text beginning with 6.
        /// </summary>
        public bool IsV6Key => !string.IsNullOrEmpty(PVersion) && PVersion.StartsWith("6");

        private string PVersion { get; set; }

        public bool IsLifetimeLicense { get; private set; }

        /// <summary>
        /// Set only by CheckServerHealth and false until that runs. Until then, activation,
        /// deactivation and trial requests throw ServiceUnavailableException, validation returns
        /// false, and migration is postponed.
        /// </summary>
        public bool IsServerHealthy 
        {
            get; 
            private set;
        }

        private string ProcessorID
        {
            get
            {
                if (string.IsNullOrEmpty(_processor_id))
                {
                    try
                    {
                        using (ManagementObjectSearcher processor = new ManagementObjectSearcher(
                            "SELECT ProcessorId FROM Win32_Processor"))
                        using (ManagementObjectCollection collection = processor.Get())
                        {
                            foreach (ManagementObject row in collection)
                            {
                                using (row)
                                {
                                    string identifier = row["ProcessorId"]?.ToString();
                                    if (!string.IsNullOrWhiteSpace(identifier))
                                    {
                                        _processor_id = identifier;
                                        return _processor_id;
                                    }
                                }
                            }

                            throw new InvalidOperationException("WINDOW_NO_HARDWARE_IDENTIFIER");
                        }
                    }
                    catch (ManagementException managementEx) when (managementEx.ErrorCode == ManagementStatus.InvalidClass)
                    {
                        Log.Debug($"WMI class is unavailable: {managementEx}");
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"Could not read hardware identifier: {ex}");
                        throw new InvalidOperationException("NO_HARDWARE_IDENTIFIER");
                    }
                }

                return _processor_id;
            }
        }

        /// <summary>
        /// Builds the string "MachineGuid|SMBIOS UUID" afresh on each read, without caching. Either
        /// half may be empty, giving for example "guid|" when the WMI query fails. It throws only
        /// when both are missing.
        /// </summary>
        private string MachineIdentifier
        {
            get
            {
                string guid = null;
                try
                {
                    // The Registry64 view makes a 32-bit process read the 64-bit hive's value
                    // rather than the redirected one.
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        guid = cryptoKey?.GetValue("MachineGuid")?.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug($"Could not read MachineGuid: {ex}");
                }

                string systemUuid = null;
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        foreach (ManagementObject row in collection)
                        {
                            using (row)
                            {
                                systemUuid = row["UUID"]?.ToString();
                                // Only the first row of the WMI result is used, even if its UUID
                                // is null.
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug($"Could not read SMBIOS UUID: {ex}");
                }

                if (string.IsNullOrWhiteSpace(guid) && string.IsNullOrWhiteSpace(systemUuid))
                    throw new InvalidOperationException("NO_HARDWARE_IDENTIFIER");

                return (guid ?? string.Empty) + "|" + (systemUuid ?? string.Empty);
            }
        }

        private string MACAddress
        {
            get
            {
                // Takes the first interface reported as up, in the order GetAllNetworkInterfaces
                // returns them. Its bytes are formatted as uppercase hex pairs joined by colons,
                // so 0x00 0x1A 0x2B gives "00:1A:2B". Nothing usable is cached when no interface
                // is up (null is returned) or the address is empty, so the lookup repeats on the
                // next read.
                if (string.IsNullOrEmpty(_mac_address))
                {
                    NetworkInterface Nic =
                            NetworkInterface.GetAllNetworkInterfaces()
                            .FirstOrDefault((n) => n.OperationalStatus == OperationalStatus.Up);
                    if (Nic != null)
                    {
                        PhysicalAddress macAddress = Nic.GetPhysicalAddress();

                        string formattedMacAddress = String.Join(":", macAddress.GetAddressBytes()
                                            .Select(b => b.ToString("X2")));
                        _mac_address = formattedMacAddress;
                        return _mac_address;
                    }
                }
                return _mac_address;
            }
        }

        private string IPAddress
        {
            get
            {
                // Fetches the public IP as plain text from an external endpoint once and caches
                // the trimmed result. A blank response trims to empty and is fetched again on the
                // next read, and a failed request propagates to the activation that asked.
                if (string.IsNullOrEmpty(_ip_address))
                {
                    string response = HttpClientEx.GetString(_ifconfigAPI, "GET", string.Empty, null);
                    _ip_address = response.Trim();
                    return _ip_address;
                }
                else
                    return _ip_address;
            }
        }

        private string DeviceName
        {
            get { return Environment.MachineName; }
        }

        private string ConstraintIdentifier
        {
            get
            {
                // Only the major and minor parts of the application version count. "5.3.1" becomes
                // {"major_version":5,"minor_version":3}, which is Base64-encoded from UTF-8 and
                // then SHA-256 hashed. Builds differing only in build or revision therefore send
                // the same value, and the Version constructor throws for text it cannot parse.
                string appVersion = Rennonex.Application.Version;
                Version version = new Version(appVersion);
                string json = $"{{\"major_version\":{version.Major},\"minor_version\":{version.Minor}}}";
                string base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                using (SHA256 sha256Hash = SHA256.Create())
                {
                    byte[] sha256HashBytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(base64String));
                    // BitConverter produces dash-separated pairs such as "AB-CD". Removing the
                    // dashes and lower-casing gives 64 hex characters.
                    string resultString = BitConverter.ToString(sha256HashBytes).Replace("-", "").ToLower();
                    return resultString;
                }
            }
        }
        #endregion
        public string GetKey()
        {
            // Reads the key straight from storage on each call, bypassing the cached License_Key
            // field.
            return AccessLicenseKey();
        }

        public LicenseEngineType LicenseEngine => LicenseEngineType.Current;

        /// <summary>Checks the server, then revalidates the stored licence; throws when asked and no licence or trial is in force.</summary>
        public void CheckGenuineness(bool throwIfInvalid = false)
        {
            // Order matters: ValidateLicense contacts the server only when IsServerHealthy is
            // true, and this call refreshes that flag first.
            CheckServerHealth();
            ValidateLicense();
            // IsPlus reads the snapshot that ValidateLicense loaded from storage. A still-valid
            // cached licence therefore passes even when ValidateLicense returned false because no
            // server check was due.
            if (throwIfInvalid && !IsPlus)
                throw new UnauthorizedAccessException("No valid licence or trial.");
        }
        #region Public method
        public void ActivateLicense(string key)
        {
            // Uses the stored DeviceId, creating and storing a v2 one if none exists. A key the
            // server rejects raises no exception here and leaves the stored state as it was.
            ActivateLicenseCore(key, DeviceID());
        }

        /// <summary>
        /// Returns false when the server answers without "success", and throws
        /// ServiceUnavailableException when no healthy check has been recorded.
        /// MigrateLegacyDeviceId also calls it, through TryActivateWithDeviceId, with explicit
        /// device ids.
        /// </summary>
        private bool ActivateLicenseCore(string key, string _device_Id)
        {
            Log.Debug("Activating license with stored or generated DeviceId.");
            if (IsServerHealthy)
            {
                Dictionary<string, object> dic = new Dictionary<string, object>()
                {
                    {"product_uuid", PRODUCTUUID},
                    {"license_key",key},
                    {"device_id",_device_Id},
                    {"ip_address",IPAddress },
                    {"device_name",DeviceName},
                    {"mac_address",MACAddress },
                    {"screen_resolution","1920x1080" },
                    {"version", Rennonex.Application.Version },
                    {"constraint_identifier", ConstraintIdentifier }
                };
                var response = HttpClientEx.GetString(ActivateLicenseURL, "POST", dic, HEADER);

                // A null deserialisation result, for example from an empty body, falls through to
                // the false branch.
                var activationResult = JsonConvert.DeserializeObject<ActivateLicenseResponse>(response);

                if (activationResult != null && activationResult.status == "success")
                {
                    // The token renewal time is now plus the TTL in minutes. With a 60-minute TTL,
                    // an activation at 10:00 stores 11:00, and after that time ValidateLicense
                    // contacts the server again.
                    var ttl = GetTTLInterval(); // Time To Live
                    var tspan = TimeSpan.FromMinutes(ttl);
                    DateTime expiryTime = DateTime.Now.AddMinutes(tspan.TotalMinutes);

                    // The key and token are written before the expiry is parsed. A FormatException
                    // from ParseServerDate therefore leaves them stored while the snapshot keeps
                    // its previous values.
                    License_Key = AccessLicenseKey(key);
                    SetActivationToken(activationResult.data.activation_token.access_token, FormatStoredDate(expiryTime));
                    LicenseExpiresAt = ParseServerDate(activationResult.data.license.expires_at);
                    LicenseType = activationResult.data.license.type;
                    LicensedTo = activationResult.data.user_name;
                    IsLifetimeLicense = activationResult.data.license.is_lifetime;
                    PVersion = activationResult.data.product_version;

                    // Runs after the properties are assigned, because SetLicenseInfoToRegistry
                    // takes type, holder, lifetime flag and version from the properties.
                    SetLicenseInfoToRegistry(FormatStoredDate(LicenseExpiresAt.Value), LicenseType, LicensedTo, IsLifetimeLicense, PVersion);

                    return true;
                }
                else
                    return false;
            }
            else
            {
                throw new ServiceUnavailableException(System.Net.HttpStatusCode.ServiceUnavailable);
            }
        }

        public void DeactivateLicense()
        {
            // DeviceID may create and store a new v2 id when none is stored yet.
            string _device_Id = DeviceID();
            // Reloads the key from storage, so the request carries the persisted key rather than
            // an in-memory one.
            License_Key = AccessLicenseKey();

            if (IsServerHealthy)
            {
                Dictionary<string, object> dic = new Dictionary<string, object>()
                {
                    {"product_uuid", PRODUCTUUID},
                    {"license_key", License_Key},
                    {"device_id", _device_Id}
                };
                string response = HttpClientEx.GetString(DeactivateLicenseURL, "POST", dic, HEADER);

                var deactivationResult = JsonConvert.DeserializeObject<DeactivateLicenseResponse>(response);

                // Local licence data is deleted only after the server confirms. On any other
                // answer, the stored key, token and snapshot stay as they were.
                if (deactivationResult?.status=="success")
                {
                    DeleteLicenseProperties();
                }
            }
            else
            {
                throw new ServiceUnavailableException(System.Net.HttpStatusCode.ServiceUnavailable);
            }
        }

        internal void DeleteLicenseProperties(bool isDeleteToken = true)
        {
            // With isDeleteToken false, the key and token survive and only the snapshot is
            // cleared.
            if (isDeleteToken)
            {
                DeleteActivationToken();
                DeleteLicenseKey();
            }
            DeleteLicenseInfoFromRegistry();
            // Resets to MinValue, which the status properties treat as unset. LicenseType and
            // LicensedTo keep their in-memory values.
            LicenseExpiresAt = default(DateTime);
            IsLifetimeLicense = false;
        }

        public bool ValidateLicense(string key = null)
        {
            // Returns true only when a server validation succeeded in this call. False covers a
            // rejected or failed check and also a cached token not yet due, so it does not by
            // itself mean the licence is invalid. In every case, the snapshot is first reloaded
            // from storage into the properties.
            lock (_lockValidateFunc)
            {
                ActivationTokenInfo tokenInfo = GetActivationToken();
                string access_token = tokenInfo.ActivationToken;
                DateTime tokenExpiryTime = tokenInfo.TokenExpiryTime;
                bool hasLicenseSnapshot = GetLicenseInfoFromRegistry();
                // The server is asked when the renewal time has passed, or when an expiry value is
                // stored but could not be parsed into the snapshot. For example, with renewal time
                // 10:00 and current time 10:05, a check is due.
                bool checkServer = DateTime.Now >= tokenExpiryTime || (!hasLicenseSnapshot && HasStoredValue(LICENSEEXPIREATKEY));
                // Without a stored token there is no server call, whatever the times say.
                if (!string.IsNullOrEmpty(access_token) & checkServer)
                {
                    // An unhealthy or unchecked server falls through to false without touching
                    // stored data.
                    if (IsServerHealthy)
                    {
                        Dictionary<string, string> _headersLicense = new Dictionary<string, string>()
                    {
                        { "Activation-Token", access_token },
                        { "Host", HOST},
                        {"version", Rennonex.Application.Version },
                        {"constraint_identifier", ConstraintIdentifier }
                    };
                        // Validation sends the token in an Activation-Token header with no body.
                        // The version and constraint identifier travel as headers too.
                        string response = HttpClientEx.GetLicenseString(ValidateLicenseURL, "POST", null, _headersLicense);

                        var validationResult = JsonConvert.DeserializeObject<ValidateLicenseResponse>(response);

                        if (validationResult?.status == "success")
                        {
                            var ttl = GetTTLInterval(); // Time To Live
                            var tspan = TimeSpan.FromMinutes(ttl);
                            DateTime expiryTime = DateTime.Now.AddMinutes(tspan.TotalMinutes);
                            // Parsed before anything is written, so an unrecognised date throws
                            // before the token or snapshot change.
                            DateTime licenseExpiry = ParseServerDate(validationResult.data.license.expires_at);

                            // The server returns a fresh token, which replaces the stored one
                            // together with a new renewal time computed as in activation.
                            SetActivationToken(validationResult.data.activationtoken.access_token, FormatStoredDate(expiryTime));
                            LicenseExpiresAt = licenseExpiry;
                            LicenseType = validationResult.data.license.type;
                            LicensedTo = validationResult.data.user_name;
                            IsLifetimeLicense = validationResult.data.license.is_lifetime;
                            PVersion = validationResult.data.product_version;

                            SetLicenseInfoToRegistry(FormatStoredDate(licenseExpiry), validationResult.data.license.type, validationResult.data.user_name, validationResult.data.license.is_lifetime, validationResult.data.product_version);

                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public void GenerateTrialCode(string name, string email)
        {
            // Throws ServiceUnavailableException without a recorded healthy check. Otherwise it
            // posts the name, email, version and constraint identifier.
            if (IsServerHealthy)
            {
                Dictionary<string, object> dic = new Dictionary<string, object>()
                {
                    {"product_uuid", PRODUCTUUID},
                    { "name", name },
                    { "email", email },
                    {"version", Rennonex.Application.Version },
                    {"constraint_identifier", ConstraintIdentifier }
                };
                var response = HttpClientEx.GetString(GenerateTrialLicenseURL, "POST", dic, HEADER);
                var result = JsonConvert.DeserializeObject<TrialLicenseResponse>(response);
                if (result?.status == "success")
                {
                }
            }
            else
            {
                throw new ServiceUnavailableException(System.Net.HttpStatusCode.ServiceUnavailable);
            }
        }

        // This is used to check our server health & whether they can be reached.
        public bool CheckServerHealth()
        {
            Log.Debug("Chechecking ServerHealth...");
            // Any exception from the request or the JSON parsing is caught and recorded as
            // unhealthy, so this method does not throw. Its result is also kept in IsServerHealthy
            // for later calls.
            try
            {
                string response = HttpClientEx.GetString(ServerHealthURL, "GET", string.Empty, new Dictionary<string,string>());
                JObject obj = JObject.Parse(response);

                if (obj["status"].Value<string>() == "success")
                    IsServerHealthy = true;
                else
                    IsServerHealthy = false;
            }
            catch (Exception ex)
            {
                IsServerHealthy = false;
                Log.Debug("CheckServerHealth Error: "+ex.Message);
            }
            return IsServerHealthy;
        }


        #region Private Members
        /// <summary>
        /// Static cache of the token time-to-live in minutes, shared across instances. 0 means not
        /// yet fetched, so a server value of 0 is requested again on every call.
        /// </summary>
        private static double _ttl_interval = 0;

        /// <summary>
        /// Used when the processor endpoint answers without success. Being non-zero, it then stays
        /// in force for the rest of the process.
        /// </summary>
        private static readonly double _defaultPeriod = 30; // Default interval : 30 minutes

        /// <summary>
        /// Contacts the server only while the cached value is 0. Exceptions from the request or
        /// from JObject.Parse are not caught here and reach the activation or validation that
        /// asked.
        /// </summary>
        private double GetTTLInterval()
        {
            if (_ttl_interval == 0)
            {
                string response = GetLicenseProcessorEngine();
                var obj = JObject.Parse(response);

                if (obj["status"].Value<string>() == "success")
                {
                    double interval = obj["data"]["time_to_live_interval"].Value<double>();
                    // The server value is divided by 60 and then used as minutes, so 1800 from the
                    // server gives a 30-minute renewal period.
                    _ttl_interval = interval / 60;
                    return _ttl_interval;
                }
                else
                {
                    Log.Debug("TTLTime API Response Error.");
                    Log.Debug(obj.ToString());
                    _ttl_interval = _defaultPeriod;
                    return _ttl_interval;
                }
            }
            else
            {
                return _ttl_interval;
            }
        }

        private string CreateV2DeviceId()
        {
            // Passes MachineIdentifier to DeviceFingerprintHasher and prefixes the result with
            // "v2-". MachineIdentifier throws when neither hardware id can be read.
            return DEVICEID_V2_PREFIX + DeviceFingerprintHasher.CreateDeviceId(new[] { MachineIdentifier });
        }

        private static bool IsCurrentDeviceId(string deviceId, string version)
        {
            // Both conditions must hold: a "v2-" id stored without version "2" still counts as
            // legacy and goes through migration. The ordinal comparison keeps the prefix test
            // independent of culture.
            return version == CURRENT_DEVICEID_VERSION &&
                   deviceId != null &&
                   deviceId.StartsWith(DEVICEID_V2_PREFIX, StringComparison.Ordinal);
        }

        /// <summary>
        /// If a license exists under a legacy DeviceId, we
        /// Activate-First: register the new DeviceId, and only after success release the old one.
        /// If activation with the new ID fails, the old activation is left completely untouched.
        /// Falls back to Deactivate-First if the server rejects
        /// having two active devices at once; if that step fails too, the license is left alone
        /// to be retried on the next run.
        /// </summary>
        public void MigrateLegacyDeviceId()
        {
            lock (_lockDeviceIdMigration)
            {
                if (_deviceIdMigrationAttempted)
                    return;
                // The flag is set before any work, so an exception caught below still ends
                // migration for this process.
                _deviceIdMigrationAttempted = true;
                try
                {
                    // With nothing stored, DeviceID creates a v2 id on first use, so there is
                    // nothing to migrate.
                    if (!HasStoredValue(DEVICEIDKEY))
                        return;

                    string storedDeviceId = GetStoredValue(DEVICEIDKEY);
                    if (IsCurrentDeviceId(storedDeviceId, GetStoredValue(DEVICEIDVERSIONKEY)))
                        return;

                    string newDeviceId = CreateV2DeviceId();
                    // An empty legacy id, or one already equal to the computed v2 id, only needs
                    // the version marker written alongside it.
                    if (string.IsNullOrEmpty(storedDeviceId) || storedDeviceId.Equals(newDeviceId, StringComparison.Ordinal))
                    {
                        CommitDeviceId(newDeviceId);
                        return;
                    }

                    string license_key = AccessLicenseKey();
                    // No license currently bound to the legacy ID: nothing to migrate server-side, just switch.
                    bool hasActiveLicense = !string.IsNullOrEmpty(license_key) && HasStoredValue(ACTIVATIONTOKENKEY);
                    if (!hasActiveLicense)
                    {
                        CommitDeviceId(newDeviceId);
                        Log.Info("Legacy DeviceId replaced (no active license).");
                        return;
                    }

                    // IsServerHealthy reflects the last CheckServerHealth. Without one it is
                    // false, and migration waits.
                    if (!IsServerHealthy)
                    {
                        // Retry on the next run instead of giving up for the whole session.
                        _deviceIdMigrationAttempted = false;
                        Log.Debug("DeviceId migration postponed: license server unavailable.");
                        return;
                    }

                    // Activate-First: nothing on the server changes unless the new ID is accepted.
                    if (TryActivateWithDeviceId(license_key, newDeviceId))
                    {
                        // Committed straight after the server accepts, so the stored id matches
                        // the new activation even if releasing the legacy id fails.
                        // ActivateLicenseCore has already replaced the stored key, token and
                        // snapshot.
                        CommitDeviceId(newDeviceId);
                        // Best-effort release of the legacy ID; failure here is tolerated (not rolled back).
                        if (!TryDeactivateDeviceOnServer(license_key, storedDeviceId))
                            Log.Warning("DeviceId migrated, but releasing the legacy activation failed.");
                        Log.Info("Legacy DeviceId migrated (activate-first).");
                        return;
                    }

                    // Fallback: classic deactivate-first, for servers with a 1-device limit.
                    if (!TryDeactivateDeviceOnServer(license_key, storedDeviceId))
                    {
                        // Old binding could not be released and the new one was not accepted:
                        // leave the stored ID untouched and retry at next startup.
                        Log.Debug("DeviceId migration postponed: could not activate new ID or release legacy ID.");
                        return;
                    }

                    // Reached only after the legacy binding was released, so the new id is now the
                    // only activation attempt for this key.
                    if (TryActivateWithDeviceId(license_key, newDeviceId))
                    {
                        CommitDeviceId(newDeviceId);
                        Log.Info("Legacy DeviceId migrated (deactivate-first).");
                        return;
                    }

                    // Best-effort rollback: reactivate on the old ID so the user keeps a license.
                    if (TryActivateWithDeviceId(license_key, storedDeviceId))
                        Log.Warning("DeviceId migration failed; legacy activation restored.");
                    else
                        Log.Warning("DeviceId migration failed and legacy activation could not be restored.");
                }
                catch (Exception ex)
                {
                    // Errors such as NO_HARDWARE_IDENTIFIER from CreateV2DeviceId end here. The
                    // flag stays set, so there is no retry until the next process.
                    Log.Warning("DeviceId migration error: " + ex.Message, ex);
                }
            }
        }

        private void CommitDeviceId(string deviceId)
        {
            // The id and version marker are written together, so IsCurrentDeviceId accepts the
            // pair on the next check.
            SetStoredValue(DEVICEIDKEY, deviceId);
            SetStoredValue(DEVICEIDVERSIONKEY, CURRENT_DEVICEID_VERSION);
        }

        private bool TryActivateWithDeviceId(string key, string deviceId)
        {
            try
            {
                // Exceptions, including ServiceUnavailableException and date-format errors, become
                // false so that migration can choose its next step. On success, the stored key,
                // token and snapshot belong to the given device id.
                return ActivateLicenseCore(key, deviceId);
            }
            catch (Exception ex)
            {
                Log.Debug("Activation with migrated DeviceId failed: " + ex.Message);
                return false;
            }
        }

        private bool TryDeactivateDeviceOnServer(string key, string deviceId)
        {
            try
            {
                // Same request as DeactivateLicense but for an explicit device id, and local data
                // is left untouched. Any exception counts as failure.
                var dic = new Dictionary<string, object>
                {
                    { "product_uuid", PRODUCTUUID },
                    { "license_key", key },
                    { "device_id", deviceId }
                };
                string response = HttpClientEx.GetString(DeactivateLicenseURL, "POST", dic, HEADER);
                var result = JsonConvert.DeserializeObject<DeactivateLicenseResponse>(response);
                return result?.status == "success";
            }
            catch (Exception ex)
            {
                Log.Debug("Deactivation of legacy DeviceId failed: " + ex.Message);
                return false;
            }
        }

        private string DeviceID()
        {
            // Returns whatever id is stored, legacy or v2, and creates a new v2 id only when no
            // value exists. Migration is the only path that replaces a stored legacy id.
            if (HasStoredValue(DEVICEIDKEY))
            {
                return GetStoredValue(DEVICEIDKEY);
            }
            else
            {
                string newDeviceId = CreateV2DeviceId();
                CommitDeviceId(newDeviceId);
                return newDeviceId;
            }
        }
        private static bool HasStoredValue(string name)
        {
            // Every stored value in this class lives under the same subkey of HKEY_CURRENT_USER,
            // so the data is per Windows user.
            return Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", name);
        }

        private static string GetStoredValue(string name)
        {
            // An absent value yields null, which callers treat like an empty id or date.
            if (!HasStoredValue(name))
                return null;
            return Rennonex.IntegrationForge.KeyForges.Registry.GetValue<string>(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", name);
        }

        private static void SetStoredValue(string name, string value)
        {
            Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", name, value, Microsoft.Win32.RegistryValueKind.String);
        }

        private void SetActivationToken(string token = null, string RenewalTime = null)
        {
            // A non-null token is always written together with the renewal time, whether or not a
            // token was stored before. With a null token, the in-memory fields are reloaded from
            // storage instead.
            bool tokenexists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ACTIVATIONTOKENKEY);
            bool timeexists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", TOKENRENEWALTIMEKEY);

            if (!tokenexists && token != null)
            {
                Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ACTIVATIONTOKENKEY, token, Microsoft.Win32.RegistryValueKind.String);
                ACTIVATIONTOKEN = token;
                Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", TOKENRENEWALTIMEKEY, RenewalTime, Microsoft.Win32.RegistryValueKind.String);
                TOKENRENEWALTIME = RenewalTime;
            }
            else if (token != null)
            {
                Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ACTIVATIONTOKENKEY, token, Microsoft.Win32.RegistryValueKind.String);
                ACTIVATIONTOKEN = token;
                Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", TOKENRENEWALTIMEKEY, RenewalTime, Microsoft.Win32.RegistryValueKind.String);
                TOKENRENEWALTIME = RenewalTime;
            }
            else
            {
                string atk = Rennonex.IntegrationForge.KeyForges.Registry.GetValue<string>(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ACTIVATIONTOKENKEY);
                ACTIVATIONTOKEN = atk;
                string trk = Rennonex.IntegrationForge.KeyForges.Registry.GetValue<string>(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", TOKENRENEWALTIMEKEY);
                TOKENRENEWALTIME = atk;
            }
        }

        internal void DeleteActivationToken()
        {
            // Token and renewal time are removed independently, so either may be missing without
            // error, and the matching in-memory fields are cleared.
            bool tokenexists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ACTIVATIONTOKENKEY);
            if (tokenexists)
            {
                Rennonex.IntegrationForge.KeyForges.Registry.DeleteValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ACTIVATIONTOKENKEY);
                ACTIVATIONTOKEN = string.Empty;
            }
            bool timeexists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", TOKENRENEWALTIMEKEY);
            if (timeexists)
            {
                Rennonex.IntegrationForge.KeyForges.Registry.DeleteValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", TOKENRENEWALTIMEKEY);
                TOKENRENEWALTIME = string.Empty;
            }
        }

        private ActivationTokenInfo GetActivationToken()
        {
            // The returned ActivationToken stays null when no token is stored, and TokenExpiryTime
            // stays unassigned when the renewal time is absent or unparseable.
            ActivationTokenInfo tokenInfo = new ActivationTokenInfo();
            bool tokenexists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ACTIVATIONTOKENKEY);
            if (tokenexists)
            {
                string atk = Rennonex.IntegrationForge.KeyForges.Registry.GetValue<string>(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ACTIVATIONTOKENKEY);
                ACTIVATIONTOKEN = atk;
                tokenInfo.ActivationToken = atk;
            }
            string storedExpiry = Rennonex.IntegrationForge.KeyForges.Registry.GetValue<string>(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", TOKENRENEWALTIMEKEY);
            // Accepts any shape TryParseStoredDate understands, not only the format
            // FormatStoredDate writes.
            if (TryParseStoredDate(storedExpiry, out var expiry))
            {
                TOKENRENEWALTIME = storedExpiry;
                tokenInfo.TokenExpiryTime = expiry;
            }
            return tokenInfo;
        }


        private void DeleteLicenseKey()
        {
            // Clears the cached License_Key to empty as well, so the next read of the property
            // goes back to storage.
            bool tokenexists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEKEY);
            if (tokenexists)
            {
                Rennonex.IntegrationForge.KeyForges.Registry.DeleteValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEKEY);
                License_Key = string.Empty;
            }
        }

        private string AccessLicenseKey(string key = null)
        {
            // With a key, it writes and returns it, replacing any stored one. With null it only
            // reads, so passing null is how callers fetch the stored key.
            if (!(Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEKEY)) && key != null)
            {
                Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEKEY, key, Microsoft.Win32.RegistryValueKind.String);
                return key;
            }
            else if (key != null)
            {
                Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEKEY, key, Microsoft.Win32.RegistryValueKind.String);
                return key;
            }
            else
            {
                string k = Rennonex.IntegrationForge.KeyForges.Registry.GetValue<string>(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEKEY);
                return k;
            }
        }
        private void SetLicenseInfoToRegistry(string expiresAt, string type, string userName, bool isLifetime, string pVersion)
        {
            // expiresAt comes from the argument, while type, holder, lifetime flag and version
            // come from the properties, so callers assign the properties first.
            Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEEXPIREATKEY, expiresAt, Microsoft.Win32.RegistryValueKind.String);
            Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSETYPEKEY, LicenseType, Microsoft.Win32.RegistryValueKind.String);
            Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEDTOKEY, LicensedTo, Microsoft.Win32.RegistryValueKind.String);
            // The lifetime flag is stored as a string value and read back with bool.TryParse.
            Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ISLIFETIMELICENSEKEY, IsLifetimeLicense, Microsoft.Win32.RegistryValueKind.String);
            Rennonex.IntegrationForge.KeyForges.Registry.SetValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", PVERSIONKEY, PVersion, Microsoft.Win32.RegistryValueKind.String);
        }

        private bool GetLicenseInfoFromRegistry()
        {
            // Returns true only when the stored expiry parses. Type, holder, lifetime flag and
            // version load independently whenever present, so a partial snapshot still updates
            // those properties. An exception is logged and the result so far is returned.
            bool restored = false;
            try
            {
                string expiryValue = GetStoredValue(LICENSEEXPIREATKEY);
                if (TryParseStoredDate(expiryValue, out var expiresAt))
                {
                    LicenseExpiresAt = expiresAt;
                    restored = true;
                }
                else if (!string.IsNullOrEmpty(expiryValue))
                {
                    Log.Warning("Could not read stored license expiry '" + expiryValue + "'.");
                }

                if (HasStoredValue(LICENSETYPEKEY))
                    LicenseType = GetStoredValue(LICENSETYPEKEY);
                if (HasStoredValue(LICENSEDTOKEY))
                    LicensedTo = GetStoredValue(LICENSEDTOKEY);
                if (HasStoredValue(ISLIFETIMELICENSEKEY))
                    IsLifetimeLicense = bool.TryParse(GetStoredValue(ISLIFETIMELICENSEKEY), out bool lifetime) && lifetime;
                if (HasStoredValue(PVERSIONKEY))
                    PVersion = GetStoredValue(PVERSIONKEY);
            }
            catch (Exception ex)
            {
                Log.Warning("Could not load cached license info: " + ex.Message, ex);
            }
            return restored;
        }

        private static string FormatStoredDate(DateTime value)
        {
            // Local time without offset, written with the invariant culture so it does not depend
            // on the user's regional settings.
            return value.ToString(STORED_DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        private static bool TryParseStoredDate(string value, out DateTime result)
        {
            result = default;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            value = value.Trim();
            // Steps run in order: the stored format, then the current and installed UI cultures,
            // then the server format, then a general invariant parse. Text in any of these shapes
            // is accepted, and an ambiguous day/month string is read as the current culture orders
            // it.
            if (DateTime.TryParseExact(value, STORED_DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return true;

            foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.InstalledUICulture })
            {
                if (DateTime.TryParse(value, culture, DateTimeStyles.None, out result))
                    return true;
            }
            return DateTime.TryParseExact(value, SERVER_DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        private static DateTime ParseServerDate(string value)
        {
            // Accepts the server's month-first AM/PM format first, then anything the invariant
            // culture can parse. Anything else throws a FormatException naming the value, which
            // propagates out of activation and validation.
            if (!string.IsNullOrWhiteSpace(value) &&
                (DateTime.TryParseExact(value.Trim(), SERVER_DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ||
                 DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)))
            {
                return parsed;
            }

            throw new FormatException("Unrecognized license expiry date from server: '" + value + "'");
        }

        private void DeleteLicenseInfoFromRegistry()
        {
            // Opens the subkey writable for each value. A missing key skips the delete through ?.,
            // and false suppresses the error for a missing value, so repeated clearing does
            // nothing further.
            Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Evvezo\Rennonex\", true)?.DeleteValue(LICENSEEXPIREATKEY, false);
            Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Evvezo\Rennonex\", true)?.DeleteValue(LICENSETYPEKEY, false);
            Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Evvezo\Rennonex\", true)?.DeleteValue(LICENSEDTOKEY, false);
            Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Evvezo\Rennonex\", true)?.DeleteValue(ISLIFETIMELICENSEKEY, false);
            Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Evvezo\Rennonex\", true)?.DeleteValue(PVERSIONKEY, false);
        }

        public bool IsLicenseInfoExistinRegistry()
        {
            try
            {
                // The result is true only when all eight values exist: key, device id, token and
                // the five snapshot entries; the renewal time is not checked. Any registry error
                // yields false.
                bool tokenExists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEKEY);
                bool deviceTokenExists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", DEVICEIDKEY);
                bool atkTokenExists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ACTIVATIONTOKENKEY);
                bool licenseExpiryExists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEEXPIREATKEY);
                bool licenseTypeExists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSETYPEKEY);
                bool licenseToExists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", LICENSEDTOKEY);
                bool licensePVersionExists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", PVERSIONKEY);
                bool licenseIsLifeTimeExists = Rennonex.IntegrationForge.KeyForges.Registry.HasValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Evvezo\Rennonex\", ISLIFETIMELICENSEKEY);

                if (tokenExists & deviceTokenExists & atkTokenExists & licenseExpiryExists & licenseTypeExists & licenseToExists & licenseIsLifeTimeExists & licensePVersionExists)
                    return true;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
        #endregion
    }
}
