namespace Rennonex
{
	public class StreamRecordingTask : DownloadTask
	{
		public StreamRecordingTask(string url, string fileName) => throw new NotImplementedException();
		public StreamRecordingTask(List<string> urls, string fileName) => throw new NotImplementedException();
		public List<string> Urls { get; } = new();
		public TimeSpan Duration => throw new NotImplementedException();
		public bool DeleteOutputFile { get; set; }
		public StreamRecordingTask(IPreserved preserved) => throw new NotImplementedException();
		public string FileName { get; private set; }
		public override double Progress { get; protected set; }
		public override long BytesDownloaded => throw new NotImplementedException();
		public override long Length { get; protected set; }
		public override double Rate => throw new NotImplementedException();
		public override double Eta => throw new NotImplementedException();
		public override bool IsWorking => throw new NotImplementedException();
		public override void Start() => throw new NotImplementedException();
		public override void Stop() => throw new NotImplementedException();
		public override void Pause() => throw new NotImplementedException();
		public override void FromPreserved(IPreserved preserved) => throw new NotImplementedException();
		public override IPreserved ToPreserved() => throw new NotImplementedException();
	}
}
