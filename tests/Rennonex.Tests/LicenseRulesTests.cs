/*
 * Writes licence values into the current user's registry through the Registry helper, lets a new
 * KeyForge read them via ValidateLicense, and checks what its properties report for expired
 * permanent and trial licences. Each test removes the five stored values in a finally block, so a
 * failing assertion leaves no licence behind for the next test.
 */
extern alias core;

using Xunit;
using Registry = Rennonex.IntegrationForge.KeyForges.Registry;

namespace Rennonex.Tests;

/// <summary>What KeyForge answers from the licence it finds stored in the registry (the registry stand-in off Windows).</summary>
public class LicenseRulesTests
{
	private const string SubKey = @"Software\Evvezo\Rennonex\";
	private static readonly string[] Names = { "LicenseKey", "ExpireAt", "Type", "LicensedTo", "IsLifetime" };

	/// <summary>
	/// Writes all five values under SubKey, with ExpireAt formatted as local time with no zone. It
	/// then constructs KeyForge and calls ValidateLicense, so the returned object already reflects
	/// the stored values.
	/// </summary>
	private static KeyForge WithStoredLicence(string type, DateTime expiresAt)
	{
		var root = core::Microsoft.Win32.Registry.CurrentUser;
		Registry.SetValue(root, SubKey, "LicenseKey", "KEY-1", Microsoft.Win32.RegistryValueKind.String);
		Registry.SetValue(root, SubKey, "ExpireAt", expiresAt.ToString("yyyy-MM-ddTHH:mm:ss"), Microsoft.Win32.RegistryValueKind.String);
		Registry.SetValue(root, SubKey, "Type", type, Microsoft.Win32.RegistryValueKind.String);
		Registry.SetValue(root, SubKey, "LicensedTo", "Ann", Microsoft.Win32.RegistryValueKind.String);
		// The bool is written with the String kind; the read-back test shows that true comes back
		// as "True".
		Registry.SetValue(root, SubKey, "IsLifetime", false, Microsoft.Win32.RegistryValueKind.String);
		var licence = new KeyForge();
		licence.ValidateLicense();
		return licence;
	}

	private static void ForgetStoredLicence()
	{
		foreach (var name in Names)
			Registry.DeleteValue(core::Microsoft.Win32.Registry.CurrentUser, SubKey, name);
	}

	[Fact]
	public void StoredValuesReadBackAsTheyWereWritten()
	{
		var root = core::Microsoft.Win32.Registry.CurrentUser;
		// For a subkey that does not exist, HasValue is false and GetValue gives null rather than
		// throwing.
		Assert.False(Registry.HasValue(root, @"Software\Nowhere\", "Value"));
		Assert.Null(Registry.GetValue<string>(root, @"Software\Nowhere\", "Value"));
		try
		{
			Registry.SetValue(root, SubKey, "IsLifetime", true, Microsoft.Win32.RegistryValueKind.String);
			Assert.Equal("True", Registry.GetValue<string>(root, SubKey, "IsLifetime"));
			Registry.DeleteValue(root, SubKey, "IsLifetime");
			Assert.False(Registry.HasValue(root, SubKey, "IsLifetime"));
		}
		finally
		{
			ForgetStoredLicence();
		}
	}

	[Fact]
	public void AnExpiredLicenceIsNeitherGenuineNorPlus()
	{
		try
		{
			// Expired one day ago, the licence still reports its holder and key, but it is
			// expired, neither genuine nor plus, and CheckGenuineness(true) throws.
			var licence = WithStoredLicence("permanent", DateTime.Now.AddDays(-1));
			Assert.Equal("Ann", licence.LicensedTo);
			Assert.Equal("KEY-1", licence.GetKey());
			Assert.True(licence.IsExpired);
			Assert.False(licence.IsGenuine);
			Assert.False(licence.IsPlus);
			Assert.ThrowsAny<Exception>(() => licence.CheckGenuineness(true));
		}
		finally
		{
			ForgetStoredLicence();
		}
	}

	[Fact]
	public void AnExpiredTrialHasNoDaysLeft()
	{
		try
		{
			// A trial that expired two hours ago reports zero days left, not a negative count.
			var licence = WithStoredLicence("trial", DateTime.Now.AddHours(-2));
			Assert.Equal(0, licence.TrialDaysLeft);
			Assert.True(licence.IsTrialExpired);
			Assert.False(licence.IsTrialActivated);
			Assert.False(licence.IsPlus);
		}
		finally
		{
			ForgetStoredLicence();
		}
	}
}
