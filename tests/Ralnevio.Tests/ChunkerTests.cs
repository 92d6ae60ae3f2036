/*
 * xUnit tests that round-trip files through Chunker: they compress staged folders or single paths,
 * read the index back with GetArchiveIndex, extract with ExtractFile, then compare names, sizes,
 * log messages and bytes. Other cases check extraction of one named entry, how entries are named
 * from a file or a folder, refusal of non-archives and of entries that escape the output folder,
 * and the exceptions raised for cut or altered archives. Each test works in its own temporary
 * folder, and detection and engine setup run once in the static constructor before any test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Ralnevio.Tests
{
    public class ChunkerTests
    {
        static ChunkerTests()
        {
            CpuIntrinsics.Detect();
            NativeEngine.Init();
        }

        // Stages a folder as the window does: absolute paths, and entries relative to the folder's parent
        private static (List<string>, List<FileEntry>) Stage(string folder)
        {
            // Unlike SolidStream.Collect, this recursion does not skip inaccessible folders; paths
            // and entries stay in the same order.
            var paths = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToList();
            var index = paths.Select(p => new FileEntry { RelativePath = Path.GetRelativePath(Path.GetDirectoryName(folder)!, p).Replace('\\', '/'), Size = new FileInfo(p).Length }).ToList();
            return (paths, index);
        }

        private static void AssertSameFiles(string expectedRoot, string actualRoot, IEnumerable<string> relativePaths)
        {
            foreach (string relativePath in relativePaths)
                Assert.Equal(File.ReadAllBytes(Path.Combine(expectedRoot, relativePath)), File.ReadAllBytes(Path.Combine(actualRoot, relativePath)));
        }

        [Theory]
        [InlineData(1)] // legacy pipeline (LZ4 frames)
        [InlineData(2)] // ZOIPX: 64 KiB block dedup, then zstd
        public void CompressFilesThenListAndExtractAll(int pipeline)
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            string folder = Path.Combine(root, "data");
            Directory.CreateDirectory(Path.Combine(folder, "sub", "deeper"));
            // A zero-length file nested two levels down checks that empty entries and deep folders
            // are recreated.
            File.WriteAllBytes(Path.Combine(folder, "sub", "deeper", "empty.txt"), new byte[0]);
            var block = new byte[65536];
            new Random(1).NextBytes(block);
            // Five copies of one random 64 KiB block plus 3 bytes make 327,683 bytes: repeated
            // content with a tail that ends off a block boundary.
            File.WriteAllBytes(Path.Combine(folder, "sub", "repeated.bin"), Enumerable.Repeat(block, 5).SelectMany(b => b).Concat(new byte[] { 7, 7, 7 }).ToArray());
            long gb = CpuIntrinsics.Profile.TotalRamBytes / (1024L * 1024 * 1024);
            // Size follows detected RAM: 16 GB gives 32 × 1,048,576 + 100,000 = 33,654,432 bytes;
            // random bytes do not compress, and the extra 100,000 keep the size off a MiB
            // boundary.
            var random = new byte[(gb >= 32 ? 128 : gb >= 8 ? 32 : 8) * 1048576 + 100000];
            new Random(2).NextBytes(random);
            File.WriteAllBytes(Path.Combine(folder, "random.bin"), random);
            var (paths, index) = Stage(folder);
            string archive = Path.Combine(root, "Archive.zpr");

            Chunker.CompressFiles(paths, index, archive, pipeline, 3, msg => { });
            var listed = Chunker.GetArchiveIndex(archive);
            var log = new List<string>();
            // A null target extracts every entry, and the log is kept to check its final message.
            Chunker.ExtractFile(archive, Path.Combine(root, "out"), null, log.Add);

            Assert.Equal(index.Select(e => (e.RelativePath, e.Size)), listed.Select(e => (e.RelativePath, e.Size)));
            Assert.Equal("Extraction complete.", log.Last());
            // Entries start with "data/", so the source side is read from root, the staged
            // folder's parent.
            AssertSameFiles(root, Path.Combine(root, "out"), index.Select(e => e.RelativePath));
        }

        [Fact]
        public void ExtractFileWithTargetWritesThatFileAlone()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "docs", "b"));
            File.WriteAllText(Path.Combine(root, "docs", "a.txt"), "first file");
            File.WriteAllText(Path.Combine(root, "docs", "b", "c.txt"), "second file");
            var (paths, index) = Stage(Path.Combine(root, "docs"));
            string archive = Path.Combine(root, "docs.zpr");
            Chunker.CompressFiles(paths, index, archive, 2, 2, msg => { });

            // The target is given in index form, with '/' separators and the folder name in front,
            // as Stage writes it.
            Chunker.ExtractFile(archive, Path.Combine(root, "out"), "docs/b/c.txt", msg => { });

            // Only the one file may exist under out, with its folder path docs/b recreated.
            Assert.Equal(new[] { Path.Combine(root, "out", "docs", "b", "c.txt") }, Directory.GetFiles(Path.Combine(root, "out"), "*", SearchOption.AllDirectories));
            Assert.Equal("second file", File.ReadAllText(Path.Combine(root, "out", "docs", "b", "c.txt")));
        }

        [Fact]
        public void CompressFileNamesEntriesByFileOrFolder()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "project", "src"));
            File.WriteAllText(Path.Combine(root, "project", "src", "main.c"), "int main(void) { return 0; }");
            File.WriteAllText(Path.Combine(root, "project", "README"), "read me");

            Chunker.CompressFile(Path.Combine(root, "project"), Path.Combine(root, "folder.zpr"), 0, 1, msg => { });
            Chunker.CompressFile(Path.Combine(root, "project", "README"), Path.Combine(root, "file.zpr"), 2, 2, msg => { });

            // Order() sorts the names, since recursive file enumeration has no fixed order.
            Assert.Equal(new[] { "project/README", "project/src/main.c" }, Chunker.GetArchiveIndex(Path.Combine(root, "folder.zpr")).Select(e => e.RelativePath).Order());
            // "read me" is 7 bytes, and a single file is named without any folder.
            Assert.Equal(new[] { ("README", 7L) }, Chunker.GetArchiveIndex(Path.Combine(root, "file.zpr")).Select(e => (e.RelativePath, e.Size)));
        }

        [Fact]
        public void AFileThatIsNotAnArchiveIsRefused()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.zpr");
            File.WriteAllText(path, "just some text, not an archive");
            var log = new List<string>();

            // A non-archive yields null from GetArchiveIndex, while ExtractFile reports it through
            // the log instead of throwing.
            Assert.Null(Chunker.GetArchiveIndex(path));
            Chunker.ExtractFile(path, Path.GetDirectoryName(path)!, null, log.Add);
            Assert.Contains("[-] Invalid file format.", log);
        }

        [Fact]
        public void ExtractFileRefusesAnEntryOutsideTheOutputFolder()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(root, "a.txt"), "text");
            string archive = Path.Combine(root, "up.zpr");
            // The index entry is made by hand with "../" so that extraction would land one level
            // above the output folder.
            Chunker.CompressFiles(new List<string> { Path.Combine(root, "a.txt") }, new List<FileEntry> { new FileEntry { RelativePath = "../a.txt", Size = 4 } }, archive, 1, 1, msg => { });

            // Output root/out/in plus "../a.txt" resolves to root/out/a.txt, outside the output
            // folder, so extraction must throw and leave no file there.
            Assert.Throws<IOException>(() => Chunker.ExtractFile(archive, Path.Combine(root, "out", "in"), null, msg => { }));
            Assert.False(File.Exists(Path.Combine(root, "out", "a.txt")));
        }

        [Theory]
        [InlineData(1, 22)] // legacy: the first byte of the chunk's LZ4 frame
        [InlineData(2, 24)] // ZOIPX: the first byte of the chunk's zstd frame, after its one-block map
        public void ExtractFileFailsOnADamagedOrCutArchive(int pipeline, int offset)
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            var random = new byte[1000];
            new Random(3).NextBytes(random);
            File.WriteAllBytes(Path.Combine(root, "a.bin"), random);
            string archive = Path.Combine(root, "a.zpr");
            Chunker.CompressFile(Path.Combine(root, "a.bin"), archive, pipeline, 1, msg => { });
            byte[] bytes = File.ReadAllBytes(archive);
            // Dropping the last 10 bytes cuts the archive short; bytes itself still holds the full
            // content for the next step.
            File.WriteAllBytes(archive, bytes[..^10]);

            Assert.Throws<EndOfStreamException>(() => Chunker.ExtractFile(archive, Path.Combine(root, "out"), null, msg => { }));
            // Restores the full length with the byte at the given offset inverted, so this failure
            // comes from altered data rather than a short read.
            bytes[offset] ^= 0xFF;
            File.WriteAllBytes(archive, bytes);
            Assert.Throws<InvalidDataException>(() => Chunker.ExtractFile(archive, Path.Combine(root, "out"), null, msg => { }));
        }

        [Fact]
        public void DetectReadsRamAndCores()
        {
            Assert.True(CpuIntrinsics.Profile.TotalRamBytes > 0);
            // LogicalCores must equal the runtime's processor count exactly.
            Assert.Equal(Environment.ProcessorCount, CpuIntrinsics.Profile.LogicalCores);
        }
    }
}
