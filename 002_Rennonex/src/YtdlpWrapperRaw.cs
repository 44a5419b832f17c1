using System.Text;

namespace Rennonex
{
	public class YtdlpWrapperRaw
	{
		public StringBuilder Output { get; } = new();
		public StringBuilder Error { get; } = new();
		public void ExecuteSync(string arguments) => throw new NotImplementedException();
	}
}
