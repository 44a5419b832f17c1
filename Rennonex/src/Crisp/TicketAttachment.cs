/*
 * An immutable attachment holding a file name, its MIME type and the file's bytes as given.
 */
namespace Rennonex.Crisp
{
	public class TicketAttachment
	{
		public TicketAttachment(string fileName, string mimeType, byte[] content)
		{
			FileName = fileName;
			MimeType = mimeType;
			Content = content;
		}

		public string FileName { get; }
		public string MimeType { get; }
		public byte[] Content { get; }
	}
}
