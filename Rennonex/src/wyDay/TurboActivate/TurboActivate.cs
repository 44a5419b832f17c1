/*
 * Declares the result codes, flag sets and trial-expiry delegate used with TurboActivate
 * activation checks. The two [Flags] enums combine with bitwise OR, while the result and
 * trial-status enums each hold a single value.
 */
using System;

namespace wyDay.TurboActivate
{
    #region Enumerations
    /// <summary>
    /// The result of a genuine-activation check
    /// </summary>
    public enum IsGenuineResult
    {
        Genuine = 0,
        GenuineFeaturesChanged = 1,
        NotGenuine = 2,
        NotGenuineInVM = 3,
        InternetError = 4
    };

    [Flags]
    public enum TA_DateCheckFlags : uint
    {
        /// <summary>
        /// The time authenticity function will use a cached activation value to calculate not expired
        /// </summary>
        TA_HAS_NOT_EXPIRED = 0x00000001
    };

    public enum TA_TrialStatus : uint
    {
        TA_CB_EXPIRED = 0x00000000,
        TA_CB_EXPIRED_FRAUD = 0x00000001
    };

    [Flags]
    public enum TA_Flags : uint
    {
        /// <summary>
        /// Each member is a distinct bit, so they combine by OR, e.g. TA_USER | TA_VERIFIED_TRIAL
        /// gives 0x22.
        /// </summary>
        TA_SYSTEM = 0x00000001,
        TA_USER = 0x00000002,
        TA_DISALLOW_VM = 0x00000004,
        TA_UNVERIFIED_TRIAL = 0x00000010,
        TA_VERIFIED_TRIAL = 0x00000020,
    };
    #endregion

    /// <summary>
    /// Handler called on trial expiration
    /// </summary>
    public delegate void TrialCallbackHandler(object sender, StatusArgs e);
}
