namespace Rennonex
{
	public class MultifileDownloadTask : DownloadTask
	{
		public MultifileDownloadTask(List<FileDownloadTask> downloads) => throw new NotImplementedException();
		public MultifileDownloadTask(IPreserved preserved) => throw new NotImplementedException();
		public List<FileDownloadTask> Downloads { get; } = new();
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
