/*
 * Binds the exported cdecl functions of the native engine and records whether CUDA can be used.
 * Chunker treats a negative return value from the compress and decompress calls as an error, and
 * any other value as the number of bytes written to output.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralnevio
{
    public static class NativeEngine
    {
        private const string DllName = "RalnevioEngine.dll";

        /// <summary>
        /// Stays false until Init sees init_cuda return 1. Chunker passes it to the engine as
        /// use_cuda 1 or 0.
        /// </summary>
        public static bool CudaAvailable { get; private set; } = false;

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int get_engine_version();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int init_cuda();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int compress_chunk(IntPtr input, int input_size, IntPtr output, int max_output_size, int use_cuda);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int decompress_chunk(IntPtr input, int input_size, IntPtr output, int max_output_size, int use_cuda);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int zoipx_compress(IntPtr input, int input_size, IntPtr output, int max_output_size, int use_cuda, int level);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int zoipx_decompress(IntPtr input, int input_size, IntPtr output, int max_output_size, int use_cuda, int level);

        public static void Init()
        {
            try
            {
                // The first call loads the DLL, so a missing library or entry point shows up here.
                // The catch below logs it and leaves CUDA off.
                get_engine_version();
                if (init_cuda() == 1)
                {
                    CudaAvailable = true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("CUDA Init Exception: " + e.ToString());
            }
        }
    }
}
