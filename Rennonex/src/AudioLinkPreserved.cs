/*
 * Plain storage shape of an AudioLink, filled and read field by field by AudioLink.ToPreserved and
 * FromPreserved.
 */
namespace Rennonex
{
	public class AudioLinkPreserved : IPreserved
	{
		public string Url { get; set; }
		public AudioQuality Quality { get; set; }
		public AudioFormat Format { get; set; }
		public DateTime? Expire { get; set; }
		public int Itag { get; set; }
		public string Nsig { get; set; }
		public string Signature { get; set; }
		public string AudioTrackId { get; set; }
		public bool IsDefaultTrack { get; set; }
	}
}
