/*
 * Presents a set of files as one forward-only byte stream: an index header built up front in
 * memory, then the raw bytes of each file, opened lazily and read in turn. Callers either pass
 * absolute paths with a matching index, or pass one path that Collect expands into both lists.
 * Read drains the header, then opens, drains and disposes one file at a time, so at most one file
 * handle is open. Seeking, length, position and writing all throw, so the stream can only be
 * consumed once from its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ralnevio
{
    // Read-only stream of the solid archive's content: Int32 index length, the index, then each file's bytes in index order
    public class SolidStream : Stream
    {
        /// <summary>
        /// Streamed in list order under the names of the index entries, so both lists must line up
        /// one to one.
        /// </summary>
        private readonly List<string> _absolutePaths;
        private readonly byte[] _header;
        private int _headerPosition;
        /// <summary>
        /// Starts at -1 so that the first advance in Read opens file 0.
        /// </summary>
        private int _fileIndex = -1;
        private FileStream _currentFileStream;

        public SolidStream(List<string> absolutePaths, List<FileEntry> index)
        {
            _absolutePaths = absolutePaths;
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // Placeholder for the length prefix, which is unknown until the whole index has
                // been written; it is overwritten below.
                writer.Write(0);
                writer.Write(index.Count);
                foreach (FileEntry entry in index)
                {
                    byte[] nameBytes = Encoding.UTF8.GetBytes(entry.RelativePath);
                    writer.Write(nameBytes.Length);
                    writer.Write(nameBytes);
                    // Written as an Int64, so each entry takes 4 + name bytes + 8; an entry named
                    // "a" adds 13 bytes after the 4-byte count.
                    writer.Write(entry.Size);
                }
                writer.Flush();
                _header = ms.ToArray();
            }
            // Fills the placeholder with the byte count after it: one entry named "a" gives 4 + 4
            // + 13 = 21 header bytes, so the prefix is 17.
            BitConverter.TryWriteBytes(_header, _header.Length - 4);
        }

        /// <summary>
        /// Arguments evaluate left to right, so the out variable set by Collect is assigned before
        /// it is passed on; trimming the separator lets "data/" name its entries "data/...".
        /// </summary>
        public SolidStream(string path) : this(Collect(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), out List<FileEntry> index), index)
        {
        }

        // A file is one entry named by its file name; a folder gives every file below it, relative to the folder's parent
        private static List<string> Collect(string path, out List<FileEntry> index)
        {
            var absolutePaths = new List<string>();
            index = new List<FileEntry>();
            if (File.Exists(path))
            {
                absolutePaths.Add(path);
                index.Add(new FileEntry { RelativePath = Path.GetFileName(path), Size = new FileInfo(path).Length });
                return absolutePaths;
            }
            // Recursion takes every file below the folder; folders that cannot be opened are
            // skipped rather than throwing.
            var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true };
            foreach (string file in Directory.GetFiles(path, "*", options))
            {
                absolutePaths.Add(file);
                // Relative to the parent so entries keep the folder's own name, e.g.
                // "data/sub/x.bin", with '/' as the separator on every platform.
                string relativePath = Path.GetRelativePath(Path.GetDirectoryName(path), file).Replace('\\', '/');
                index.Add(new FileEntry { RelativePath = relativePath, Size = new FileInfo(file).Length });
            }
            return absolutePaths;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = 0;
                // Header bytes are served first, and a single call can cross from the header into
                // the first file.
                if (_headerPosition < _header.Length)
                {
                    read = Math.Min(count - total, _header.Length - _headerPosition);
                    Array.Copy(_header, _headerPosition, buffer, offset + total, read);
                    _headerPosition += read;
                }
                else if (_currentFileStream != null) read = _currentFileStream.Read(buffer, offset + total, count - total);

                // A zero read means the header is done with no file open, or the current file is
                // at its end (an empty file hits this at once); move to the next file and loop
                // again.
                if (read == 0)
                {
                    _currentFileStream?.Dispose();
                    _currentFileStream = null;
                    // Past the last file the loop ends and returns what was read so far; later
                    // calls return 0.
                    if (++_fileIndex >= _absolutePaths.Count) break;
                    // FileShare.ReadWrite lets other processes keep the file open for writing
                    // while it is streamed.
                    _currentFileStream = new FileStream(_absolutePaths[_fileIndex], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                total += read;
            }
            return total;
        }

        protected override void Dispose(bool disposing)
        {
            // Releases a file left open when the stream is disposed before it was read to the end.
            _currentFileStream?.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
