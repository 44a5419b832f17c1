using System.Globalization;

namespace Rennonex
{
	/// <summary>
	/// Muxes the downloaded parts (video and audio, or one file) into OutputFileName without re-encoding and
	/// embeds the chosen subtitles. ConversionProfile is the stage that runs on the result afterwards, if any.
	/// </summary>
	public class MergeConversionProfile : FfmpegConversionProfile
	{
		public FfmpegConversionProfile ConversionProfile { get; set; }
		public List<Subtitle> Subtitles { get; set; }
		public override string FormatName => "mp4";

		public override string GetFfmpegCommandArgs()
		{
			var subtitles = (Subtitles ?? new List<Subtitle>())
				.Select(subtitle => (subtitle, file: GetSubtitleFile(subtitle)))
				.Where(s => s.file != null)
				.ToList();
			var inputs = Input.Concat(subtitles.Select(s => s.file)).ToList();

			var args = "-hide_banner -y " + InputCommandArgs(inputs);
			args += " " + string.Join(" ", inputs.Select((_, i) => $"-map {i}"));
			args += " -c copy -c:s " + GetSubtitleCodec();
			args += string.Concat(subtitles.Select((s, i) => $" -metadata:s:s:{i} language={GetLanguage(s.subtitle.LanguageCode)}"));

			return args + $" \"{OutputFileName}\"";
		}

		/// <summary>The subtitle as a temporary .srt file (fetched now if it isn't yet), or null when it can't be had.</summary>
		private string GetSubtitleFile(Subtitle subtitle)
		{
			try
			{
				subtitle.Download(OutputFileName, true);
				return subtitle.GetFileName("srt");
			}
			catch (Exception ex)
			{
				Log.Warning($"Subtitle {subtitle.LanguageCode} can't be embedded", ex);
				return null;
			}
		}

		/// <summary>The three-letter code containers store for a language ("en" gives "eng").</summary>
		private static string GetLanguage(string code)
		{
			try
			{
				return CultureInfo.GetCultureInfo(code).ThreeLetterISOLanguageName;
			}
			catch (CultureNotFoundException)
			{
				return code;
			}
		}

		/// <summary>The subtitle format the output's container takes.</summary>
		private string GetSubtitleCodec() => Path.GetExtension(OutputFileName).ToLowerInvariant() switch
		{
			".webm" => "webvtt",
			".mkv" => "srt",
			_ => "mov_text"
		};
	}
}
