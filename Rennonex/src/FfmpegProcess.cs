using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Rennonex
{
	/// <summary>
	/// One run of ffmpeg with its progress read from "-progress pipe:1". Quit asks it to finish the way a
	/// user at its console does, by typing q, so that the output file is closed properly.
	/// </summary>
	internal sealed class FfmpegProcess
	{
		private static readonly Regex DurationPattern = new(@"Duration: (\d+:\d\d:\d\d(?:\.\d+)?)");

		private readonly Queue<string> _errorLines = new();
		private Process _process;
		private bool _quit;

		/// <summary>Duration of the first input, zero while unknown.</summary>
		public TimeSpan Duration { get; private set; }

		/// <summary>How far the output has got.</summary>
		public TimeSpan Time { get; private set; }

		/// <summary>Bytes written to the output so far.</summary>
		public long Size { get; private set; }

		/// <summary>The last lines ffmpeg wrote to its error output.</summary>
		public string ErrorText
		{
			get
			{
				lock (_errorLines)
					return string.Join(Environment.NewLine, _errorLines);
			}
		}

		/// <summary>Runs ffmpeg to its end, calling <paramref name="onProgress"/> at each progress report; returns the exit code.</summary>
		public int Run(string arguments, Action<FfmpegProcess> onProgress)
		{
			arguments = "-y -progress pipe:1 -nostats " + arguments;
			Log.Info("ffmpeg " + arguments);

			lock (this)
			{
				if (_quit)
					return 255;

				_process = Process.Start(new ProcessStartInfo("ffmpeg", arguments)
				{
					UseShellExecute = false,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				});
			}

			_process!.ErrorDataReceived += (_, e) => OnErrorLine(e.Data);
			_process.BeginErrorReadLine();

			string line;
			while ((line = _process.StandardOutput.ReadLine()) != null)
			{
				var separator = line.IndexOf('=');
				if (separator < 0)
					continue;

				var value = line[(separator + 1)..];
				switch (line[..separator])
				{
					case "out_time_us" when long.TryParse(value, out var microseconds) && microseconds >= 0:
						Time = TimeSpan.FromTicks(microseconds * 10);
						break;
					case "total_size" when long.TryParse(value, out var size):
						Size = size;
						break;
					case "progress":
						onProgress(this);
						break;
				}
			}

			_process.WaitForExit();

			if (_process.ExitCode != 0)
				Log.Warning($"ffmpeg ended with {_process.ExitCode}: {ErrorText}");

			return _process.ExitCode;
		}

		/// <summary>Asks ffmpeg to finish and waits for it; ends it outright if it does not within 10 s.</summary>
		public void Quit()
		{
			lock (this)
			{
				_quit = true;
				if (_process == null)
					return;
			}

			try
			{
				_process.StandardInput.Write('q');
				_process.StandardInput.Close();
			}
			catch (Exception ex) when (ex is IOException or InvalidOperationException)
			{
				// it has ended already
			}

			if (!_process.WaitForExit(10000))
			{
				Log.Warning("ffmpeg did not stop when asked; killing it");
				_process.Kill();
			}
		}

		private void OnErrorLine(string line)
		{
			if (line == null)
				return;

			var match = DurationPattern.Match(line);
			if (match.Success && Duration == TimeSpan.Zero && TimeSpan.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out var duration))
				Duration = duration;

			lock (_errorLines)
			{
				_errorLines.Enqueue(line);
				if (_errorLines.Count > 20)
					_errorLines.Dequeue();
			}
		}
	}
}
