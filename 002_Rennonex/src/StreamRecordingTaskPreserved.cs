namespace Rennonex
{
	public class StreamRecordingTaskPreserved : IPreserved
	{
	}
}
