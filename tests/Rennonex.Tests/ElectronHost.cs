using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Rennonex.Tests;

/// <summary>
/// The built program started the way the front end starts it: under the Electron host stand-in
/// (stubs/electron-host), with its own data folder, log and message-box answer file.
/// </summary>
public sealed class ElectronHost : IDisposable
{
	private readonly Process _host;
	private readonly string _folder = Directory.CreateTempSubdirectory("rennonex-electron").FullName;

	public ElectronHost()
	{
		var repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
		var start = new ProcessStartInfo("node", $"\"{Path.Combine(repo, "stubs/electron-host/host.js")}\" -- dotnet \"{Path.Combine(AppContext.BaseDirectory, "RennonexControllers.dll")}\"")
		{
			RedirectStandardOutput = true,
			WorkingDirectory = AppContext.BaseDirectory
		};
		start.Environment["ELECTRON_HOST_PORT"] = start.Environment["ELECTRON_HOST_WEBPORT"] = "0";
		start.Environment["ELECTRON_HOST_LOG"] = LogFile;
		start.Environment["ELECTRON_HOST_MESSAGEBOX_FILE"] = MessageBoxFile;
		start.Environment["XDG_DATA_HOME"] = DataFolder;
		_host = Process.Start(start)!;

		string line;
		while ((line = _host.StandardOutput.ReadLine()) != null && !line.Contains("window.create"))
		{
			var port = Regex.Match(line, @"web port (\d+)");
			if (port.Success)
				Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port.Groups[1].Value}"), Timeout = TimeSpan.FromMinutes(2) };
		}
		_ = _host.StandardOutput.ReadToEndAsync();
	}

	public HttpClient Client { get; }

	public string DataFolder => Path.Combine(_folder, "data");

	public string LogFile => Path.Combine(_folder, "electron-host.log");

	/// <summary>What the next message box answers: the button index and the "remember my choice" box.</summary>
	public void AnswerMessageBox(int button, bool remember) => File.WriteAllText(MessageBoxFile, $"{button} {remember}");

	public string[] Log => File.ReadAllLines(LogFile);

	private string MessageBoxFile => Path.Combine(_folder, "messagebox");

	public void Dispose()
	{
		_host.Kill(true);
		_host.WaitForExit();
	}
}
