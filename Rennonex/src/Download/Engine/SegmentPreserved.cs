namespace Rennonex.Download.Engine
{
	/// <summary>One byte range of the file (EndPosition -1: to the end) and how much of it is on disk.</summary>
	public class SegmentPreserved
	{
		public long StartPosition { get; set; }

		public long EndPosition { get; set; }

		public long Transferred { get; set; }
	}
}
