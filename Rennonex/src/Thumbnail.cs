/*
 * Holds a thumbnail URL with its size; ToString gives e.g. "1280x720".
 */
namespace Rennonex
{
    public class Thumbnail(string url, int width, int height)
    {
        public string Url { get; set; } = url;
        public int Width { get; set; } = width;
        public int Height { get; set; } = height;

        public override string ToString() => $"{Width}x{Height}";
    }
}
