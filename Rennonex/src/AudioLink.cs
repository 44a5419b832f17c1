/*
 * An audio stream link that maps its format and quality to display strings and copies its state to
 * and from an AudioLinkPreserved for storage.
 */
namespace Rennonex
{
	public class AudioLink : MediaLink
	{
		public AudioLink()
		{
		}

		public AudioLink(IPreserved preserved) => FromPreserved(preserved);

		public AudioQuality StreamQuality { get; set; }

		public AudioFormat Format { get; set; }

		public bool IsDefaultTrack { get; set; }

		/// <summary>
		/// Mp4, M4A and Unknown all map to m4a.
		/// </summary>
		public override string MediaFormat => Format switch
		{
			AudioFormat.WebM => "webm",
			AudioFormat.Mp3 => "mp3",
			_ => "m4a"
		};

		/// <summary>
		/// Strips the underscore the enum names need, e.g. _128kbps gives 128kbps.
		/// </summary>
		public override string MediaQuality => StreamQuality.ToString().TrimStart('_');

		public override bool IsVideoLink => false;

		public override bool IsAudioLink => true;

		/// <summary>
		/// The cast throws InvalidCastException for any other preserved type; the fields copied
		/// here must stay in step with ToPreserved.
		/// </summary>
		public override void FromPreserved(IPreserved preservable)
		{
			var p = (AudioLinkPreserved)preservable;
			Url = p.Url;
			StreamQuality = p.Quality;
			Format = p.Format;
			Expire = p.Expire;
			Itag = p.Itag;
			Nsig = p.Nsig;
			Signature = p.Signature;
			AudioTrackId = p.AudioTrackId;
			IsDefaultTrack = p.IsDefaultTrack;
		}

		public override IPreserved ToPreserved() => new AudioLinkPreserved
		{
			Url = Url,
			Quality = StreamQuality,
			Format = Format,
			Expire = Expire,
			Itag = Itag,
			Nsig = Nsig,
			Signature = Signature,
			AudioTrackId = AudioTrackId,
			IsDefaultTrack = IsDefaultTrack
		};
	}
}
