/*
 * Packs a file, a directory or a list of paths into a ZPR1 archive and unpacks it again.
 * CompressFile and CompressFiles wrap their input in a SolidStream and pass it to CompressStream.
 * CompressStream reads the stream in RAM-sized chunks, deduplicates 64 KB blocks when the pipeline
 * is 2, compresses each chunk through NativeEngine and writes a self-describing record per chunk.
 * ExtractFile reads those records back, decompresses them, rebuilds deduplicated chunks and feeds
 * the bytes to a SolidExtractor that splits them into files. GetArchiveIndex runs the same loop
 * only far enough to parse the entry list. Chunk size comes from CpuIntrinsics.Profile, so
 * CpuIntrinsics.Detect needs to run first.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace Ralnevio
{
    public static class Chunker
    {
        /// <summary>
        /// Picks the chunk size from installed RAM in whole GiB, rounding down. 16 GiB gives 32 MB,
        /// 7.9 GiB gives gb 7 and keeps 8 MB, and 64 GiB gives 128 MB. A TotalRamBytes of 0, as
        /// left by a failed detection, falls through to 8 MB.
        /// </summary>
        private static int CalculateOptimalChunkSize()
        {
            long gb = CpuIntrinsics.Profile.TotalRamBytes / (1024L * 1024 * 1024);
            int chunkSize = 8 * 1024 * 1024; // 8 MB
            if (gb >= 32) chunkSize = 128 * 1024 * 1024; // 128 MB
            else if (gb >= 8) chunkSize = 32 * 1024 * 1024; // 32 MB
            
            // All three sizes are already whole multiples of BLOCK_SIZE (32 MB is 512 blocks of
            // 65536 bytes), so this rounding changes nothing with the current constants. It keeps
            // chunk boundaries on block boundaries if either constant changes.
            chunkSize = (chunkSize / DedupHelper.BLOCK_SIZE) * DedupHelper.BLOCK_SIZE; // Align to blocks
            return chunkSize;
        }
        /// <summary>
        /// Accepts a path that exists as either a file or a directory. A missing path is only
        /// reported through the log, and the method returns without throwing and without creating
        /// the output file.
        /// </summary>
        public static void CompressFile(string inputPath, string outputPath, int pipeline = 1, int level = 0, Action<string> onProgress = null)
        {
            // Sends messages to onProgress when the caller supplies one, and otherwise to the
            // console.
            void Log(string msg) { if (onProgress != null) onProgress(msg); else Console.WriteLine(msg); }
            if (!File.Exists(inputPath) && !Directory.Exists(inputPath)) { Log($"[-] Path not found: {inputPath}"); return; }
            Log($"Compressing {Path.GetFileName(inputPath)}...");

            using (var fsIn = new SolidStream(inputPath))
            {
                CompressStream(fsIn, outputPath, pipeline, level, onProgress);
            }
        }

        /// <summary>
        /// Compresses many paths, together with a prepared index, into one archive through the same
        /// CompressStream path. Both lists are handed to SolidStream as given.
        /// </summary>
        public static void CompressFiles(List<string> absolutePaths, List<FileEntry> index, string outputPath, int pipeline = 1, int level = 0, Action<string> onProgress = null)
        {
            void Log(string msg) { if (onProgress != null) onProgress(msg); else Console.WriteLine(msg); }
            Log($"Compressing {absolutePaths.Count} items...");

            using (var fsIn = new SolidStream(absolutePaths, index))
            {
                CompressStream(fsIn, outputPath, pipeline, level, onProgress);
            }
        }

        /// <summary>
        /// Writes the ZPR1 header, then one record per chunk read from fsIn. Each record holds four
        /// Int32 values (original length, block count, unique block count, compressed length). For
        /// pipeline 2 an Int16 block map follows, and then the compressed bytes. ExtractFile and
        /// GetArchiveIndex read records in exactly this order, so any layout change here must be
        /// mirrored there.
        /// </summary>
        private static void CompressStream(SolidStream fsIn, string outputPath, int pipeline, int level, Action<string> onProgress)
        {
            void Log(string msg) { if (onProgress != null) onProgress(msg); else Console.WriteLine(msg); }
            // Only draws the console spinner; when a callback is supplied it prints nothing.
            void LogInline(string msg) { if (onProgress == null) Console.Write(msg); }

            using (var fsOut = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            using (var writer = new BinaryWriter(fsOut))
            {
                // BinaryWriter encodes these chars with its default UTF-8 encoding, so the magic
                // takes four bytes. One byte each for pipeline and level follows it.
                writer.Write(new char[] { 'Z', 'P', 'R', '1' });
                writer.Write((byte)pipeline);
                writer.Write((byte)level);

                // The reading side recomputes this size from its own RAM, so an archive may hold
                // chunks larger than the extractor's first buffers. Extraction grows its buffers
                // when a record needs more room.
                int dynamicBufferSize = CalculateOptimalChunkSize();
                Log($"[+] Optimal IO Buffer set to {dynamicBufferSize / 1048576} MB");
                byte[] readBuffer = new byte[dynamicBufferSize];
                // The extra 131072 bytes let a compressed chunk come out larger than its input, as
                // incompressible data may. The same size is passed to the native call as
                // max_output_size.
                int outBufSize = dynamicBufferSize + 131072; // input + 128K padding
                byte[] outBuffer = new byte[outBufSize];
                int bytesRead;
                long totalCompressed = 0;
                
                // Track progress display ticks
                char[] spinner = new char[] { '.', 'o', 'O', '0' };
                int spinIndex = 0;

                // Both arrays stay pinned for the whole loop so the native engine gets fixed
                // addresses. The finally block frees the handles even when compression throws.
                GCHandle pinnedReadBuffer = GCHandle.Alloc(readBuffer, GCHandleType.Pinned);
                GCHandle pinnedOutBuffer = GCHandle.Alloc(outBuffer, GCHandleType.Pinned);
                
                // Only handed to the dedup step when level is 2.
                var state = new GlobalDedupState();
                try
                {
                    IntPtr readBufferPtr = pinnedReadBuffer.AddrOfPinnedObject();
                    IntPtr outBufferPtr = pinnedOutBuffer.AddrOfPinnedObject();

                    // A read may return fewer bytes than the buffer holds, as the last chunk
                    // usually does. Each record stores bytesRead, so extraction never assumes full
                    // chunks.
                    while ((bytesRead = fsIn.Read(readBuffer, 0, dynamicBufferSize)) > 0)
                    {
                        // Only the backspace is guarded by the if; a frame is drawn for every
                        // chunk. From the second chunk on, each frame therefore overwrites the
                        // previous one.
                        if (spinIndex > 0) LogInline("\b"); LogInline(spinner[spinIndex % spinner.Length].ToString()); spinIndex++;

                        // Decided per chunk from the result of NativeEngine.Init and never stored
                        // in the archive, so extraction makes its own CUDA choice.
                        int useCuda = NativeEngine.CudaAvailable ? 1 : 0;
                        int compressedSize = 0;
                        
                        // Any pipeline value other than 2 takes the legacy branch, matching the
                        // test in ExtractFile.
                        if (pipeline == 2)
                        {
                            // ZOIPX Pipeline
                            DedupResult dedupResult = (level == 2) ? DedupHelper.DeduplicateBufferGlobal(readBuffer, bytesRead, state) : DedupHelper.DeduplicateBuffer(readBuffer, bytesRead);
                            
                            if (dedupResult.UniqueDataLength > 0)
                            {
                                // The unique bytes are copied back into the pinned read buffer
                                // because the native call needs a pinned address. UniqueDataLength
                                // never exceeds bytesRead, so the copy fits.
                                Marshal.Copy(dedupResult.UniqueData, 0, readBufferPtr, dedupResult.UniqueDataLength);
                                compressedSize = NativeEngine.zoipx_compress(readBufferPtr, dedupResult.UniqueDataLength, outBufferPtr, outBufSize, useCuda, level);
                            }
                            
                            // The writer is closed before the partial archive is deleted so the
                            // file handle is released. The caller then receives an IOException.
                            if (compressedSize < 0) { Console.WriteLine("\n[-] Compression error."); writer.Close(); File.Delete(outputPath); throw new IOException("Compression error."); }

                            // bytesRead is the chunk's original length. Extraction uses it to size
                            // the rebuilt chunk and to cut the shorter last block.
                            writer.Write(bytesRead); 
                            writer.Write(dedupResult.NumBlocks);
                            writer.Write(dedupResult.NumUniqueBlocks);
                            writer.Write(compressedSize);

                            // One Int16 per block: -1 for a block held in the compressed unique
                            // data, otherwise the index of an earlier identical block. A 32 MB
                            // chunk writes 512 entries, which is 1024 bytes.
                            for(int i=0; i<dedupResult.NumBlocks; i++) writer.Write(dedupResult.BlockMap[i]);
                            if (compressedSize > 0) writer.Write(outBuffer, 0, compressedSize); 
                            
                            totalCompressed += compressedSize;
                        }
                        else
                        {
                            // Legacy Pipeline
                            compressedSize = NativeEngine.compress_chunk(readBufferPtr, bytesRead, outBufferPtr, outBufSize, useCuda);
                            if (compressedSize < 0) { Log("[-] Compression error."); writer.Close(); File.Delete(outputPath); throw new IOException("Compression error."); }

                            totalCompressed += compressedSize;
                            writer.Write(bytesRead);
                            // The two block counts are written as 0 so the record keeps the same
                            // layout as pipeline 2. A blockMapCount of 0 tells the reader that no
                            // map follows.
                            writer.Write(0);
                            writer.Write(0);
                            writer.Write(compressedSize);
                            writer.Write(outBuffer, 0, compressedSize);
                        }
                    }
                }
                finally { pinnedReadBuffer.Free(); pinnedOutBuffer.Free(); }

                // Erases the last spinner frame before the final message.
                if (spinIndex > 0) LogInline("\b");
                Log("100% - compressed.");
            }
        }
        
        /// <summary>
        /// Unpacks an archive into outputDir, creating the folder when it is absent. When
        /// targetFile is set, it is compared with each entry's relative path and limits output to
        /// that entry. A missing file or a wrong magic is only logged.
        /// </summary>
        public static void ExtractFile(string inputPath, string outputDir, string targetFile = null, Action<string> onProgress = null)
        {
            void Log(string msg) { if (onProgress != null) onProgress(msg); else Console.WriteLine(msg); }
            void LogInline(string msg) { if (onProgress == null) Console.Write(msg); }
            
            if (!File.Exists(inputPath)) { Log($"[-] File not found: {inputPath}"); return; }
            Log($"[*] Extracting: {inputPath} -> {outputDir}");
            
            if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);
            LogInline($"Extracting {Path.GetFileName(inputPath)}  ");

            using (var fsIn = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
            using (var reader = new BinaryReader(fsIn))
            {
                // Reads back the header written by CompressStream; ReadChars uses the same default
                // UTF-8 encoding, so it consumes four bytes.
                string magic = new string(reader.ReadChars(4));
                if (magic != "ZPR1") { Log("[-] Invalid file format."); return; }
                int pipeline = reader.ReadByte();
                int level = reader.ReadByte();
                
                // The extractor keeps all file-splitting state across chunks, so one instance must
                // see every chunk in order.
                var extractor = new SolidExtractor(outputDir, targetFile);

                // Matches the output buffer size the compressor uses on a machine with this much
                // RAM, so archives made on similar hardware need no regrowth.
                int dynamicInBufferSize = CalculateOptimalChunkSize() + 131072;
                byte[] inBuffer = new byte[dynamicInBufferSize];
                byte[] outBuffer = new byte[dynamicInBufferSize];
                
                GCHandle pinnedInBuffer = GCHandle.Alloc(inBuffer, GCHandleType.Pinned);
                GCHandle pinnedOutBuffer = GCHandle.Alloc(outBuffer, GCHandleType.Pinned);
                
                char[] spinner = new char[] { '.', 'o', 'O', '0' };
                int spinIndex = 0;
                
                try
                {
                    IntPtr inBufferPtr = pinnedInBuffer.AddrOfPinnedObject();
                    IntPtr outBufferPtr = pinnedOutBuffer.AddrOfPinnedObject();

                    // Stops at end of file, or as soon as the extractor reports that it needs no
                    // more data.
                    while (fsIn.Position < fsIn.Length)
                    {
                        if (spinIndex > 0) LogInline("\b"); LogInline(spinner[spinIndex % spinner.Length].ToString()); spinIndex++;

                        int chunkOriginalSize = reader.ReadInt32();
                        int blockMapCount = reader.ReadInt32();
                        int uniqueBlocksCount = reader.ReadInt32();
                        int compressedSize = reader.ReadInt32();

                        // Grows both buffers when a record was written with a larger chunk size.
                        // For example, a 128 MB chunk read with 32 MB buffers gets new arrays of
                        // 134217728 + 131072 bytes.
                        if (chunkOriginalSize > outBuffer.Length || compressedSize > inBuffer.Length)
                        {
                            // The old pins are released before the new arrays are pinned. The
                            // pointers are then refreshed, since the old ones still point into the
                            // discarded arrays.
                            pinnedInBuffer.Free(); pinnedOutBuffer.Free();
                            int newBufSize = Math.Max(chunkOriginalSize, compressedSize) + 131072;
                            inBuffer = new byte[newBufSize]; outBuffer = new byte[newBufSize];
                            pinnedInBuffer = GCHandle.Alloc(inBuffer, GCHandleType.Pinned);
                            pinnedOutBuffer = GCHandle.Alloc(outBuffer, GCHandleType.Pinned);
                            inBufferPtr = pinnedInBuffer.AddrOfPinnedObject(); outBufferPtr = pinnedOutBuffer.AddrOfPinnedObject();
                        }

                        short[] blockMap = null;
                        // Legacy records store 0 here, which leaves blockMap null.
                        if (blockMapCount > 0)
                        {
                            blockMap = new short[blockMapCount];
                            for(int i=0; i<blockMapCount; i++) blockMap[i] = reader.ReadInt16();
                        }
                        
                        // ReadExactly throws EndOfStreamException if the file ends before
                        // compressedSize bytes are read, so a truncated archive fails here.
                        if (compressedSize > 0) fsIn.ReadExactly(inBuffer, 0, compressedSize);

                        int useCuda = NativeEngine.CudaAvailable ? 1 : 0;
                        int uniqueDecompressedSize = 0;

                        if (pipeline == 2)
                        {
                            // ZOIPX
                            if (compressedSize > 0)
                            {
                                // Unique data can't exceed one full block per unique block. Three
                                // unique blocks allow 196608 bytes, even when the last one is
                                // shorter.
                                int outCapacity = uniqueBlocksCount * DedupHelper.BLOCK_SIZE;
                                uniqueDecompressedSize = NativeEngine.zoipx_decompress(inBufferPtr, compressedSize, outBufferPtr, outCapacity, useCuda, level);
                                if (uniqueDecompressedSize < 0) { Console.WriteLine("\n[-] Extraction error in ZOIPX decompress."); throw new InvalidDataException("Extraction error in ZOIPX decompress."); }
                            }
                            
                            // Fresh arrays are made for each chunk. The rebuilt chunk needs
                            // exactly chunkOriginalSize bytes, and ReconstructBuffer works on
                            // managed arrays rather than the pinned pointer.
                            byte[] tempOutBuffer = new byte[chunkOriginalSize];
                            byte[] uniqueData = new byte[uniqueDecompressedSize];
                            if (uniqueDecompressedSize > 0) Marshal.Copy(outBufferPtr, uniqueData, 0, uniqueDecompressedSize);
                            
                            DedupHelper.ReconstructBuffer(blockMap, uniqueData, uniqueDecompressedSize, tempOutBuffer, chunkOriginalSize);
                            extractor.WriteDecompressedData(tempOutBuffer, 0, chunkOriginalSize);
                        }
                        else
                        {
                            // Legacy
                            uniqueDecompressedSize = NativeEngine.decompress_chunk(inBufferPtr, compressedSize, outBufferPtr, chunkOriginalSize, useCuda);
                            if (uniqueDecompressedSize < 0) { Log("[-] Extraction error."); throw new InvalidDataException("Extraction error."); }
                            // Passes on the length returned by the legacy engine rather than the
                            // stored original size.
                            extractor.WriteDecompressedData(outBuffer, 0, uniqueDecompressedSize);
                        }

                        if (extractor.IsExtractionComplete) break;
                    }
                }
                finally
                {
                    // Closes any output file left open, including after an exception or when the
                    // data stopped partway through an entry.
                    extractor.Finish();
                    pinnedInBuffer.Free(); pinnedOutBuffer.Free();
                }

                if (spinIndex > 0) LogInline("\b");
                Log("Extraction complete.");
            }
        }
        
        /// <summary>
        /// Returns the archive's entry list, or null if the path is missing or the magic is wrong.
        /// It runs the same record loop as ExtractFile, with a target name under the temp folder.
        /// Unless an entry has that exact path, the extractor prints its not-found message and
        /// stops right after parsing the index. So usually only the first chunks are decompressed
        /// and no files are written.
        /// </summary>
        public static List<FileEntry> GetArchiveIndex(string inputPath)
        {
            if (!File.Exists(inputPath)) return null;
            using (var fsIn = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
            using (var reader = new BinaryReader(fsIn))
            {
                string magic = new string(reader.ReadChars(4));
                if (magic != "ZPR1") return null;
                int pipeline = reader.ReadByte();
                int level = reader.ReadByte();
                
                var extractor = new SolidExtractor(Path.GetTempPath(), "__RALNEVIO_INDEX_ONLY__");

                int dynamicInBufferSize = CalculateOptimalChunkSize() + 131072;
                byte[] inBuffer = new byte[dynamicInBufferSize];
                byte[] outBuffer = new byte[dynamicInBufferSize];
                
                GCHandle pinnedInBuffer = GCHandle.Alloc(inBuffer, GCHandleType.Pinned);
                GCHandle pinnedOutBuffer = GCHandle.Alloc(outBuffer, GCHandleType.Pinned);
                
                try
                {
                    IntPtr inBufferPtr = pinnedInBuffer.AddrOfPinnedObject();
                    IntPtr outBufferPtr = pinnedOutBuffer.AddrOfPinnedObject();

                    while (fsIn.Position < fsIn.Length)
                    {
                        int chunkOriginalSize = reader.ReadInt32();
                        int blockMapCount = reader.ReadInt32();
                        int uniqueBlocksCount = reader.ReadInt32();
                        int compressedSize = reader.ReadInt32();

                        if (chunkOriginalSize > outBuffer.Length || compressedSize > inBuffer.Length)
                        {
                            pinnedInBuffer.Free(); pinnedOutBuffer.Free();
                            int newBufSize = Math.Max(chunkOriginalSize, compressedSize) + 131072;
                            inBuffer = new byte[newBufSize]; outBuffer = new byte[newBufSize];
                            pinnedInBuffer = GCHandle.Alloc(inBuffer, GCHandleType.Pinned);
                            pinnedOutBuffer = GCHandle.Alloc(outBuffer, GCHandleType.Pinned);
                            inBufferPtr = pinnedInBuffer.AddrOfPinnedObject(); outBufferPtr = pinnedOutBuffer.AddrOfPinnedObject();
                        }

                        short[] blockMap = null;
                        if (blockMapCount > 0)
                        {
                            blockMap = new short[blockMapCount];
                            for(int i=0; i<blockMapCount; i++) blockMap[i] = reader.ReadInt16();
                        }
                        
                        if (compressedSize > 0) reader.Read(inBuffer, 0, compressedSize);

                        int useCuda = NativeEngine.CudaAvailable ? 1 : 0;
                        int uniqueDecompressedSize = 0;

                        if (pipeline == 2)
                        {
                            if (compressedSize > 0)
                            {
                                int outCapacity = uniqueBlocksCount * DedupHelper.BLOCK_SIZE;
                                uniqueDecompressedSize = NativeEngine.zoipx_decompress(inBufferPtr, compressedSize, outBufferPtr, outCapacity, useCuda, level);
                            }
                            
                            byte[] tempOutBuffer = new byte[chunkOriginalSize];
                            byte[] uniqueData = new byte[uniqueDecompressedSize];
                            if (uniqueDecompressedSize > 0) Marshal.Copy(outBufferPtr, uniqueData, 0, uniqueDecompressedSize);
                            DedupHelper.ReconstructBuffer(blockMap, uniqueData, uniqueDecompressedSize, tempOutBuffer, chunkOriginalSize);
                            extractor.WriteDecompressedData(tempOutBuffer, 0, chunkOriginalSize);
                        }
                        else
                        {
                            uniqueDecompressedSize = NativeEngine.decompress_chunk(inBufferPtr, compressedSize, outBufferPtr, chunkOriginalSize, useCuda);
                            extractor.WriteDecompressedData(outBuffer, 0, uniqueDecompressedSize);
                        }

                        if (extractor.IsExtractionComplete) break;
                    }
                }
                finally
                {
                    extractor.Finish();
                    pinnedInBuffer.Free(); pinnedOutBuffer.Free();
                }
                
                // Null if the archive ended before the whole index was read.
                return extractor.Index;
            }
        }
    }
}
