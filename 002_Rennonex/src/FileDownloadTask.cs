namespace Rennonex
{
	public class FileDownloadTask : DownloadTask
	{
		public FileDownloadTask(string url, string fileName) => throw new NotImplementedException();
		public FileDownloadTask(IPreserved preserved) => throw new NotImplementedException();
		public string Url { get; set; }
		public string SourceUrl { get; set; }
		public int Itag { get; set; }
		public string AudioTrackId { get; set; }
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
