/*
 * Cuts a chunk into 64 KB blocks and stores each distinct block once. For every repeated block it
 * records which earlier block holds the same bytes, and ReconstructBuffer reverses this during
 * extraction. Chunker writes the counts and the BlockMap into each pipeline 2 record, and
 * compresses UniqueData as that record's payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Hashing;

namespace Ralnevio
{
    public class DedupResult
    {
        public int NumBlocks { get; set; }
        public int NumUniqueBlocks { get; set; }
        /// <summary>
        /// One entry per block: -1 means the block's bytes come next in UniqueData; any other value
        /// is the index of an earlier identical block.
        /// </summary>
        public short[] BlockMap { get; set; }
        /// <summary>
        /// Allocated at the full input length, so only the first UniqueDataLength bytes carry data.
        /// </summary>
        public byte[] UniqueData { get; set; }
        public int UniqueDataLength { get; set; }
    }

    public class GlobalDedupState
    {
        // Maps Hash_High -> Dictionary of (Hash_Low -> Global_Unique_ID)
        public Dictionary<ulong, Dictionary<ulong, int>> GlobalHashes { get; } = new Dictionary<ulong, Dictionary<ulong, int>>();
        public int NextGlobalId { get; set; } = 0;
    }

    public static class DedupHelper
    {
        /// <summary>
        /// The largest chunk size, 128 MB, gives 2048 blocks, well inside the Int16 range of the
        /// block map.
        /// </summary>
        public const int BLOCK_SIZE = 65536; // 64KB

        public static DedupResult DeduplicateBuffer(byte[] buffer, int length)
        {
            // Rounds up: 200000 bytes give 4 blocks, and the last one holds 3392 bytes. If block 2
            // equals block 0, the map is [-1, -1, 0, -1]. Unique data then holds 134464 bytes,
            // taken from blocks 0, 1 and 3.
            int numBlocks = (length + BLOCK_SIZE - 1) / BLOCK_SIZE;
            short[] blockMap = new short[numBlocks];
            byte[] uniqueData = new byte[length]; // Preallocate max
            int currentUniqueOffset = 0;
            int numUniqueBlocks = 0;

            var blockHashes = new Dictionary<ulong, short>(); // Hash -> Original Index

            for (int i = 0; i < numBlocks; i++)
            {
                int offset = i * BLOCK_SIZE;
                int blockLen = Math.Min(BLOCK_SIZE, length - offset);
                
                var blockSpan = new ReadOnlySpan<byte>(buffer, offset, blockLen);
                ulong hash = XxHash3.HashToUInt64(blockSpan);

                // A hash hit is confirmed by comparing bytes, so different blocks that share a
                // hash are stored as unique rather than mapped.
                if (blockHashes.TryGetValue(hash, out short existingIndex))
                {
                    // Potential collision, verify exactly
                    int existingOffset = existingIndex * BLOCK_SIZE;
                    int existingLen = Math.Min(BLOCK_SIZE, length - existingOffset);
                    
                    bool isMatch = false;
                    // Blocks of different length never match. Every earlier block is full length,
                    // so a short final block is always stored.
                    if (existingLen == blockLen)
                    {
                        var uniqueSpan = new ReadOnlySpan<byte>(buffer, existingOffset, existingLen);
                        isMatch = blockSpan.SequenceEqual(uniqueSpan);
                    }

                    if (isMatch)
                    {
                        blockMap[i] = existingIndex;
                        continue;
                    }
                }

                // New unique block
                blockHashes[hash] = (short)i;
                blockMap[i] = -1; // Marks a block stored in UniqueData

                Array.Copy(buffer, offset, uniqueData, currentUniqueOffset, blockLen);
                currentUniqueOffset += blockLen;
                numUniqueBlocks++;
            }

            return new DedupResult
            {
                NumBlocks = numBlocks,
                NumUniqueBlocks = numUniqueBlocks,
                BlockMap = blockMap,
                UniqueData = uniqueData,
                UniqueDataLength = currentUniqueOffset
            };
        }

        public static DedupResult DeduplicateBufferGlobal(byte[] buffer, int length, GlobalDedupState state)
        {
            return DeduplicateBuffer(buffer, length);
        }

        public static void ReconstructBuffer(short[] blockMap, byte[] uniqueData, int uniqueDataLength, byte[] outBuffer, int outLength)
        {
            int uniqueOffset = 0;
            
            // Rebuilds blocks in order. Unique blocks consume UniqueData sequentially, which works
            // because DeduplicateBuffer appended them in the same order.
            for (int i = 0; i < blockMap.Length; i++)
            {
                short mapIndex = blockMap[i];
                int outOffset = i * BLOCK_SIZE;
                int blockLen = Math.Min(BLOCK_SIZE, outLength - outOffset);

                if (mapIndex == -1)
                {
                    // It's part of the unique data block payload
                    Array.Copy(uniqueData, uniqueOffset, outBuffer, outOffset, blockLen);
                    uniqueOffset += blockLen;
                }
                else
                {
                    // Duplicate: copy from the earlier block, already reconstructed in outBuffer
                    int originalOffset = mapIndex * BLOCK_SIZE;
                    // Map entries point to a lower index, so the source block is already filled in
                    // outBuffer.
                    Array.Copy(outBuffer, originalOffset, outBuffer, outOffset, blockLen);
                }
            }
        }
    }
}
