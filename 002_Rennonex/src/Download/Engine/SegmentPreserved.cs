namespace Rennonex.Download.Engine
{
	public class SegmentPreserved
	{
	}
}
