/*
 * Holds one archive entry's relative path and length in bytes.
 */
namespace Ralnevio
{
    public class FileEntry
    {
        public string RelativePath { get; set; }
        public long Size { get; set; }
    }
}
