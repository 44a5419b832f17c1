namespace Rennonex
{
	public class MultifileDownloadTaskPreserved : IPreserved
	{
	}
}
