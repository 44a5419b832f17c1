using System.Diagnostics;
using System.Text;

namespace Rennonex
{
	/// <summary>Runs yt-dlp (the one on the PATH) and keeps what it wrote to its standard output and error.</summary>
	public class YtdlpWrapperRaw
	{
		public StringBuilder Output { get; } = new();
		public StringBuilder Error { get; } = new();

		/// <summary>Runs yt-dlp with these arguments (one command line) and waits for it to end.</summary>
		public void ExecuteSync(string arguments)
		{
			Output.Clear();
			Error.Clear();
			Log.Debug("yt-dlp " + arguments);
			using var process = Process.Start(new ProcessStartInfo("yt-dlp", arguments)
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			});
			var error = process.StandardError.ReadToEndAsync();
			Output.Append(process.StandardOutput.ReadToEnd());
			Error.Append(error.Result);
			process.WaitForExit();
		}
	}
}
