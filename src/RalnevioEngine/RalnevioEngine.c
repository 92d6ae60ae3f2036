/*
 * RalnevioEngine: the native compression engine that NativeEngine.cs P/Invokes.
 * Legacy pipeline: LZ4 frames (liblz4). ZOIPX pipeline: zstd (libzstd), after the block dedup in Dedup.cs.
 * This engine is built without CUDA: init_cuda() returns 0 and every use_cuda argument is ignored.
 * Each call returns the bytes it wrote, or a negative number on error.
 */
#include <lz4frame.h>
#include <zstd.h>

#define ENGINE_VERSION 1

int get_engine_version(void)
{
    return ENGINE_VERSION;
}

int init_cuda(void)
{
    return 0;
}

int compress_chunk(const char* input, int input_size, char* output, int max_output_size, int use_cuda)
{
    size_t written = LZ4F_compressFrame(output, max_output_size, input, input_size, NULL);
    return LZ4F_isError(written) ? -1 : (int)written;
}

int decompress_chunk(const char* input, int input_size, char* output, int max_output_size, int use_cuda)
{
    LZ4F_dctx* dctx;
    size_t in_pos = 0, out_pos = 0, src_size, dst_size, hint;
    if (LZ4F_isError(LZ4F_createDecompressionContext(&dctx, LZ4F_VERSION))) return -1;
    do
    {
        src_size = input_size - in_pos;
        dst_size = max_output_size - out_pos;
        hint = LZ4F_decompress(dctx, output + out_pos, &dst_size, input + in_pos, &src_size, NULL);
        in_pos += src_size;
        out_pos += dst_size;
    } while (hint != 0 && !LZ4F_isError(hint) && (src_size > 0 || dst_size > 0));
    LZ4F_freeDecompressionContext(dctx);
    return hint == 0 ? (int)out_pos : -1;
}

int zoipx_compress(const char* input, int input_size, char* output, int max_output_size, int use_cuda, int level)
{
    size_t written = ZSTD_compress(output, max_output_size, input, input_size, level);
    return ZSTD_isError(written) ? -1 : (int)written;
}

int zoipx_decompress(const char* input, int input_size, char* output, int max_output_size, int use_cuda, int level)
{
    size_t written = ZSTD_decompress(output, max_output_size, input, input_size);
    return ZSTD_isError(written) ? -1 : (int)written;
}
