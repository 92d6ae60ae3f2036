/*
 * Compresses a file or folder into an archive in the output folder, prints each entry's path and
 * size, then extracts everything into an "extracted" subfolder.
 */
using System;
using System.IO;
using Ralnevio;

// Usage: Ralnevio.Example <file-or-folder> <output-folder> [pipeline 0|1|2, default 2] [level 1-9, default 2]
string inputPath = args[0];
string outputDir = args[1];
int pipeline = args.Length > 2 ? int.Parse(args[2]) : 2;
int level = args.Length > 3 ? int.Parse(args[3]) : 2;

CpuIntrinsics.Detect();
NativeEngine.Init();
Directory.CreateDirectory(outputDir);
// Trimming the trailing separator keeps the folder's own name, so "photos/" gives "photos.zpr".
string archive = Path.Combine(outputDir, Path.GetFileName(Path.TrimEndingDirectorySeparator(inputPath)) + ".zpr");

Chunker.CompressFile(inputPath, archive, pipeline, level);
var index = Chunker.GetArchiveIndex(archive);
if (index == null) return;
foreach (FileEntry entry in index) Console.WriteLine($"{entry.RelativePath}\t{entry.Size}");
Chunker.ExtractFile(archive, Path.Combine(outputDir, "extracted"));
