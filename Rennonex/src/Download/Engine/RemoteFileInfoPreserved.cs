namespace Rennonex.Download.Engine
{
	/// <summary>What the server said about the file: its size (-1 when unknown) and whether it serves byte ranges.</summary>
	public class RemoteFileInfoPreserved
	{
		public long FileSize { get; set; }

		public bool AcceptRanges { get; set; }
	}
}
