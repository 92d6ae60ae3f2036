/*
 * Splits the decompressed solid stream back into files, taking it in pieces of any size over many
 * calls. The stream starts with an Int32 index length, followed by the index itself. The index is
 * an Int32 entry count, then per entry an Int32 name length, the UTF-8 name and an Int64 size.
 * After the index comes every entry's data, back to back in index order. WriteDecompressedData
 * moves through these three phases using the fields as state, and AdvanceToNextFile opens each
 * output file in turn; Finish closes whatever is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ralnevio
{
    public class SolidExtractor
    {
        private readonly string _outputDir;
        private readonly string _targetFile;
        private List<FileEntry> _index;
        /// <summary>
        /// Starts at -1 so that the first AdvanceToNextFile lands on entry 0.
        /// </summary>
        private int _currentFileIndex = -1;
        private long _bytesWrittenToCurrentFile;
        private FileStream _currentFileStream;

        private byte[] _indexSizeBuffer = new byte[4];
        private int _indexSizeBytesRead;
        /// <summary>
        /// Stays -1 until all four length bytes have arrived.
        /// </summary>
        private int _indexSize = -1;
        private byte[] _indexDataBuffer;
        private int _indexDataBytesRead;

        public List<FileEntry> Index => _index;
        public bool IsExtractionComplete { get; private set; }

        public SolidExtractor(string outputDir, string targetFile = null)
        {
            _outputDir = outputDir;
            _targetFile = targetFile;
        }

        public void WriteDecompressedData(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // The length may be split across calls. If one call brings 2 bytes, the other 2
                // are taken from the next call before any index bytes are read.
                if (_indexSize == -1)
                {
                    // Stream starts with the 4-byte length of the index
                    int toCopy = Math.Min(count, 4 - _indexSizeBytesRead);
                    Array.Copy(buffer, offset, _indexSizeBuffer, _indexSizeBytesRead, toCopy);
                    _indexSizeBytesRead += toCopy;
                    offset += toCopy;
                    count -= toCopy;
                    if (_indexSizeBytesRead == 4)
                    {
                        // BitConverter reads the four bytes in the machine's byte order.
                        _indexSize = BitConverter.ToInt32(_indexSizeBuffer, 0);
                        _indexDataBuffer = new byte[_indexSize];
                    }
                }
                else if (_index == null)
                {
                    int toCopy = Math.Min(count, _indexSize - _indexDataBytesRead);
                    Array.Copy(buffer, offset, _indexDataBuffer, _indexDataBytesRead, toCopy);
                    _indexDataBytesRead += toCopy;
                    offset += toCopy;
                    count -= toCopy;
                    if (_indexDataBytesRead == _indexSize)
                    {
                        ParseIndex();
                        // A target that isn't in the index stops everything before any file is
                        // opened. GetArchiveIndex relies on this to stop right after the index.
                        if (_targetFile != null && !_index.Exists(e => e.RelativePath == _targetFile))
                        {
                            Console.WriteLine($"[-] Target file '{_targetFile}' not found in archive.");
                            IsExtractionComplete = true;
                            return;
                        }
                        AdvanceToNextFile();
                    }
                }
                else if (_currentFileIndex >= 0 && _currentFileIndex < _index.Count)
                {
                    // Entries without an open stream are skipped
                    FileEntry entry = _index[_currentFileIndex];
                    long remaining = entry.Size - _bytesWrittenToCurrentFile;
                    // The cast is bounded by count, so it can't overflow. With 10 bytes left in
                    // the entry and 4096 in the buffer, 10 are written and the same call goes on
                    // to the next entry.
                    int toWrite = (int)Math.Min(count, remaining);
                    if (_currentFileStream != null) _currentFileStream.Write(buffer, offset, toWrite);
                    _bytesWrittenToCurrentFile += toWrite;
                    offset += toWrite;
                    count -= toWrite;
                    if (_bytesWrittenToCurrentFile >= entry.Size)
                    {
                        AdvanceToNextFile();
                    }
                }
                else
                {
                    // Bytes past the last entry are discarded.
                    count = 0;
                }
            }
        }

        private void ParseIndex()
        {
            _index = new List<FileEntry>();
            using (var ms = new MemoryStream(_indexDataBuffer))
            using (var reader = new BinaryReader(ms))
            {
                // Entries are listed in the order their data appears later in the stream.
                int entryCount = reader.ReadInt32();
                for (int i = 0; i < entryCount; i++)
                {
                    int nameLength = reader.ReadInt32();
                    byte[] nameBytes = reader.ReadBytes(nameLength);
                    string relativePath = Encoding.UTF8.GetString(nameBytes);
                    long size = reader.ReadInt64();
                    _index.Add(new FileEntry { RelativePath = relativePath, Size = size });
                }
            }
        }

        private void AdvanceToNextFile()
        {
            if (_currentFileStream != null)
            {
                _currentFileStream.Close();
                _currentFileStream.Dispose();
                _currentFileStream = null;
            }

            _currentFileIndex++;
            _bytesWrittenToCurrentFile = 0;

            if (_currentFileIndex < _index.Count)
            {
                FileEntry entry = _index[_currentFileIndex];
                // Entries other than the target get no stream, but their bytes are still counted
                // so the next entry starts at the right offset.
                if (_targetFile != null && entry.RelativePath != _targetFile)
                {
                    _currentFileStream = null;
                }
                else if (entry.Size > 0)
                {
                    string fullPath = GetOutputPath(entry.RelativePath);
                    string dir = Path.GetDirectoryName(fullPath);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    _currentFileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                else
                {
                    // Empty file or directory entry
                    string fullPath = GetOutputPath(entry.RelativePath);
                    // A path ending in a separator counts as a directory entry, and nothing is
                    // created for it; other zero-length entries become empty files. The recursive
                    // call then moves on, once for each consecutive empty entry.
                    if (!fullPath.EndsWith("/") && !fullPath.EndsWith("\\"))
                    {
                        string dir = Path.GetDirectoryName(fullPath);
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        File.WriteAllBytes(fullPath, new byte[0]);
                    }
                    AdvanceToNextFile();
                }

                // Reached for a zero-length target, whose empty file was just written, and ends
                // the extraction.
                if (_targetFile != null && entry.RelativePath == _targetFile && _currentFileStream == null)
                {
                    IsExtractionComplete = true;
                    return;
                }
            }
            else
            {
                IsExtractionComplete = true;
            }
        }

        // Keeps an entry's path inside the output folder
        private string GetOutputPath(string relativePath)
        {
            // The trailing separator stops a sibling folder such as out2 from passing the prefix
            // test for out.
            string root = Path.GetFullPath(_outputDir + Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            // With output folder /data/out, an entry ../x.txt resolves to /data/x.txt and is
            // rejected with an IOException.
            if (!fullPath.StartsWith(root, StringComparison.Ordinal)) throw new IOException($"Entry '{relativePath}' lies outside the output folder.");
            return fullPath;
        }

        /// <summary>
        /// Needed when data stops partway through an entry, as after an early break or an
        /// exception. AdvanceToNextFile has already closed the streams of finished entries.
        /// </summary>
        public void Finish()
        {
            if (_currentFileStream != null)
            {
                _currentFileStream.Close();
                _currentFileStream.Dispose();
            }
        }
    }
}
