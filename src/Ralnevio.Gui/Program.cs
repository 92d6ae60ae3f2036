/*
 * Desktop entry point: runs hardware detection and engine setup before starting the Avalonia
 * desktop app.
 */
using System;
using Avalonia;

namespace Ralnevio.Gui
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            CpuIntrinsics.Detect();
            NativeEngine.Init();
            AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
        }
    }
}
