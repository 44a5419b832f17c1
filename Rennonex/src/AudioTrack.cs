/*
 * Plain data for one audio track: id, display name, default flag, itag and VId.
 */
namespace Rennonex
{
	public class AudioTrack
	{
		public string Id { get; set; }

		public string DisplayName { get; set; }

		public bool IsDefaultTrack { get; set; }

		public int Itag { get; set; }

		public string VId { get; set; }
	}
}
