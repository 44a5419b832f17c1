using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Rennonex.Tests;

/// <summary>The real program, with its data folder in a fresh temporary folder for this test run.</summary>
public class AppFactory : WebApplicationFactory<Program>
{
	[ModuleInitializer]
	internal static void UseTemporaryDataFolder()
		=> Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("rennonex-tests").FullName);

	public static string Decode(string base64) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
}
