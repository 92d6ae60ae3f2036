/*
 * Headless Avalonia tests of MainWindow: each shows a window, drives it by simulated drag and drop
 * or button clicks, and reads the status or hardware text after pumping the UI dispatcher. They
 * check that dropped files and folders are staged with relative names and sizes, that clearing
 * empties the grid, that compressing nothing reports an error, and the hardware summary line.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Ralnevio.Gui;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Ralnevio.Tests.MainWindowTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)] // CpuIntrinsics.Detect replaces the shared Profile

namespace Ralnevio.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Found through the assembly-level AvaloniaTestApplication attribute; builds App on the
        /// headless platform, so no real display is needed.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        private static MainWindow ShowWindow()
        {
            var window = new MainWindow();
            window.Show();
            window.CaptureRenderedFrame(); // drops are hit-tested against a rendered frame
            return window;
        }

        private static string StatusText(MainWindow window)
        {
            // Runs queued UI-thread work first, so status updates posted by handlers are visible
            // before the text is read.
            Dispatcher.UIThread.RunJobs();
            return window.FindControl<TextBlock>("TxtStatus")!.Text!;
        }

        [AvaloniaFact]
        public void DroppedFileAndFolderAreStagedAndClearEmptiesTheList()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "photos", "2026"));
            File.WriteAllText(Path.Combine(root, "notes.txt"), "hello");
            File.WriteAllBytes(Path.Combine(root, "photos", "2026", "a.jpg"), new byte[1234]);
            var window = ShowWindow();

            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(window.StorageProvider.TryGetFileFromPathAsync(Path.Combine(root, "notes.txt")).Result!));
            data.Add(DataTransferItem.CreateFile(window.StorageProvider.TryGetFolderFromPathAsync(Path.Combine(root, "photos")).Result!));
            // DragEnter then Drop at the same point, in the order a real drag delivers them.
            window.DragDrop(new Point(400, 300), RawDragEventType.DragEnter, data, DragDropEffects.Copy);
            window.DragDrop(new Point(400, 300), RawDragEventType.Drop, data, DragDropEffects.Copy);

            var grid = window.FindControl<DataGrid>("GridFiles")!;
            var staged = grid.ItemsSource!.Cast<FileEntry>().Select(f => $"{f.RelativePath}:{f.Size}");
            // The file keeps its bare name while the folder expands to the files under its own
            // name; "hello" is 5 bytes and a.jpg is 1234.
            Assert.Equal(new[] { "notes.txt:5", "photos/2026/a.jpg:1234" }, staged);
            Assert.Equal("Staged 2 items.", StatusText(window));

            // Raising ClickEvent directly runs the button's handler without any pointer input.
            window.FindControl<Button>("BtnClear")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Empty(grid.ItemsSource!.Cast<FileEntry>());
            Assert.Equal("Staging cleared.", StatusText(window));
        }

        [AvaloniaFact]
        public void CompressWithNothingStagedShowsAnError()
        {
            var window = ShowWindow();
            window.FindControl<Button>("BtnCompress")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal("Error: Nothing staged to compress. Drag files here first.", StatusText(window));
        }

        [AvaloniaFact]
        public void StatusBarShowsCoresRamAndEngine()
        {
            // This class has no static setup of its own, so detection and engine setup run here
            // before the window reads Profile.
            CpuIntrinsics.Detect();
            NativeEngine.Init();
            var window = ShowWindow();
            var hardware = window.FindControl<TextBlock>("TxtHardware")!;
            // The text starts as "Scanning hardware..." and is filled in later; polling up to 500
            // × 10 ms, about 5 s, while pumping the dispatcher lets that update arrive.
            for (int i = 0; i < 500 && hardware.Text == "Scanning hardware..."; i++)
            {
                Thread.Sleep(10);
                Dispatcher.UIThread.RunJobs();
            }
            // Whole gigabytes by integer division: 17,179,869,184 bytes gives 16.
            long gb = CpuIntrinsics.Profile.TotalRamBytes / 1024 / 1024 / 1024;
            Assert.Equal($"{Environment.ProcessorCount} Cores | {gb} GB RAM | Engine: CPU", hardware.Text);
        }
    }
}
