namespace Rennonex.Download.Engine
{
	public class RemoteFileInfoPreserved
	{
	}
}
