/*
 * Saved form of a channel download: its identity, name, status, numeric timestamp, file details,
 * source URL and the saved state of each video item.
 */
namespace Rennonex.Model
{
    public class ChannelDownloadPreserved : IPreserved
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public DownloadStatus Status { get; set; }
        public long Timestamp { get; set; }
        public string FileType { get; set; }
        public string FileName { get; set; }
        public string SourceUrl { get; set; }
        public List<VideoDownloadPreserved> Items { get; set; }
    }
}
