/*
 * A video stream link with quality, container, frame size and an optional separate audio link,
 * convertible to and from its stored form.
 */
namespace Rennonex
{
	public class VideoLink : MediaLink
	{
		public VideoLink()
		{
		}

		public VideoLink(IPreserved preserved) => FromPreserved(preserved);

		public VideoQuality StreamQuality { get; set; }

		public VideoFormat Format { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }

		public bool IsHdr { get; set; }

		public bool IsDash { get; set; }

		public AudioLink AudioLink { get; set; }

		/// <summary>
		/// Unknown and Mp4 both give "mp4".
		/// </summary>
		public override string MediaFormat => Format == VideoFormat.WebM ? "webm" : Format == VideoFormat.Flv ? "flv" : "mp4";

		/// <summary>
		/// Enum names start with an underscore, so _1080p60fps gives "1080p60fps".
		/// </summary>
		public override string MediaQuality => StreamQuality.ToString().TrimStart('_');

		public override bool IsVideoLink => true;

		public override bool IsAudioLink => false;

		/// <summary>
		/// The video size plus the audio link's size, or the video size alone when there is no
		/// audio link.
		/// </summary>
		public long GetTotalSize() => Size + (AudioLink?.Size ?? 0);

		public override void FromPreserved(IPreserved preservable)
		{
			// Width, Height and IsHdr aren't copied in either direction; a nested audio link is
			// rebuilt only when present.
			var p = (VideoLinkPreserved)preservable;
			Url = p.Url;
			StreamQuality = p.Quality;
			Format = p.Format;
			Expire = p.Expire;
			Itag = p.Itag;
			IsDash = p.IsDash;
			Nsig = p.Nsig;
			Signature = p.Signature;
			AudioTrackId = p.AudioTrackId;
			AudioLink = p.AudioLink == null ? null : new AudioLink(p.AudioLink);
		}

		public override IPreserved ToPreserved() => new VideoLinkPreserved
		{
			Url = Url,
			Quality = StreamQuality,
			Format = Format,
			Expire = Expire,
			Itag = Itag,
			IsDash = IsDash,
			IsVideoLink = true,
			Nsig = Nsig,
			Signature = Signature,
			AudioTrackId = AudioTrackId,
			AudioLink = (AudioLinkPreserved)AudioLink?.ToPreserved()
		};
	}
}
