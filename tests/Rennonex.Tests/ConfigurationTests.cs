/*
 * Calls the static Configuration directly, without the web host. Every key the core reads has a
 * default in range and an unknown key throws, while a key in IgnoredProperties keeps its value in
 * memory but stays out of settings.json, with enums held as their numbers.
 */
using Xunit;

namespace Rennonex.Tests;

public class ConfigurationTests
{
	[Fact]
	public void EveryKeyTheCoreReadsHasAUsableDefault()
	{
		Assert.True(Configuration.GetValue<int>("MaxSimultaneousDownloads") > 0);
		Assert.Equal((int)LongConversionOptions.Unset, Configuration.GetValue<int>("LongConversionAction"));
		Assert.IsType<DateTime>(Configuration.GetValue<DateTime>("DownloadTimestamp"));
		Assert.False(string.IsNullOrEmpty(Configuration.GetValue<string>("VideoDownloadFolder")));
		Assert.Throws<KeyNotFoundException>(() => Configuration.GetValue<string>("NoSuchKey"));
	}

	[Fact]
	public void EnumsAreStoredAsNumbersAndIgnoredKeysAreNotWritten()
	{
		var file = Path.Combine(Application.LocalApplicationDataFolder, "settings.json");
		var before = Configuration.GetValue<int>("LongConversionAction");
		Configuration.IgnoredProperties.Add("LongConversionAction");
		Configuration.SetValue("LongConversionAction", LongConversionOptions.UseWebm, true);
		Configuration.IgnoredProperties.Remove("LongConversionAction");

		Assert.Equal(1, Configuration.GetValue<int>("LongConversionAction"));
		Assert.Equal("1", Configuration.GetValue<string>("LongConversionAction"));
		Assert.DoesNotContain("LongConversionAction", File.ReadAllText(file));
		// This class has no fixture, so it shares the process-wide Configuration with the other
		// tests and must put the value back.
		Configuration.SetValue("LongConversionAction", before);
	}
}
