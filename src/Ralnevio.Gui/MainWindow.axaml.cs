/*
 * Drives a window that either stages dropped files and folders and compresses them into an archive
 * through Chunker, or opens an existing archive and extracts all entries or the selected one.
 * `_currentArchive` decides which mode the window is in, and the file grid is rebound between the
 * staged entries and the archive's index to match. Each long operation goes through RunTask, which
 * runs it on a thread-pool thread. Progress text and results are posted back to the UI thread
 * through UpdateProgress or the Dispatcher, because controls may only be touched there.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using System.Collections.ObjectModel;

using Avalonia.Threading;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ralnevio;

namespace Ralnevio.Gui
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null means staging mode. A path means the grid shows that archive's index and the
        /// extract buttons apply to it.
        /// </summary>
        private string? _currentArchive = null;
        /// <summary>
        /// Kept parallel to `_stagedAbsolutePaths`: AddStagedPath appends to both together and
        /// BtnClear_Click clears both, so position i in each list refers to the same file.
        /// </summary>
        private ObservableCollection<FileEntry> _stagedEntries = new();
        private List<string> _stagedAbsolutePaths = new();

        public MainWindow()
        {
            InitializeComponent();

            AddHandler(DragDrop.DragOverEvent, DragOver);
            AddHandler(DragDrop.DropEvent, Drop);
            
            GridFiles.ItemsSource = _stagedEntries;
            
            BtnCompress.Click += BtnCompress_Click;
            BtnClear.Click += BtnClear_Click;
            BtnOpen.Click += BtnOpen_Click;
            BtnExtractAll.Click += BtnExtractAll_Click;
            BtnExtractSelected.Click += BtnExtractSelected_Click;
            
            // The hardware probe runs off the UI thread, and any failure is swallowed so the label
            // keeps its markup text. The RAM figure uses integer division, so 17179869184 bytes
            // shows as 16 GB.
            Task.Run(() => {
                try {
                    var profile = CpuIntrinsics.Profile;
                    string cuda = NativeEngine.CudaAvailable ? "CUDA" : "CPU";
                    Dispatcher.UIThread.InvokeAsync(() => {
                        TxtHardware.Text = $"{profile.LogicalCores} Cores | {profile.TotalRamBytes / 1024 / 1024 / 1024} GB RAM | Engine: {cuda}";
                    });
                } catch {}
            });
        }

        private async void BtnCompress_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Without this check, a save dialog would open for an archive with no content.
            if (_stagedEntries.Count == 0)
            {
                UpdateProgress("Error: Nothing staged to compress. Drag files here first.");
                return;
            }

            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Ralnevio Archive",
                DefaultExtension = "zpr",
                SuggestedFileName = "Archive.zpr"
            });

            if (file != null)
            {
                string outputPath = file.Path.LocalPath;
                int pipeline = ComboPipeline.SelectedIndex;
                // The level combo is zero-based, so the first item requests level 1.
                int level = ComboLevel.SelectedIndex + 1;

                // These are snapshots, so drops or a clear that happen while the background
                // compression runs cannot change the lists handed to CompressFiles.
                var absolutePaths = new List<string>(_stagedAbsolutePaths);
                var index = new List<FileEntry>(_stagedEntries);

                RunTask($"Compressing (Pipeline {pipeline}, Level {level})", () => {
                    Chunker.CompressFiles(absolutePaths, index, outputPath, pipeline, level, msg => UpdateProgress(msg));
                });
            }
        }

        private void BtnClear_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _stagedAbsolutePaths.Clear();
            _stagedEntries.Clear();
            // While an archive is open, the grid is bound to its index. Staging is therefore
            // emptied silently, without rebinding or changing the status.
            if (_currentArchive == null) {
                GridFiles.ItemsSource = _stagedEntries;
                TxtStatus.Text = "Staging cleared.";
            }
        }

        private void Drop(object? sender, DragEventArgs e)
        {
            // A drop while an archive is open switches back to staging mode. The staged lists are
            // not cleared here, so new items are appended to whatever was staged before.
            if (_currentArchive != null) {
                _currentArchive = null;
                GridFiles.ItemsSource = _stagedEntries;
                BtnExtractAll.IsEnabled = false;
                BtnExtractSelected.IsEnabled = false;
            }

            try {
                var files = e.DataTransfer.TryGetFiles();
                if (files is not null) {
                    foreach (var item in files) {
                        var path = item.TryGetLocalPath();
                        if (path != null) {
                            AddStagedPath(path);
                        }
                    }
                    // The count covers every staged file, including files from earlier drops and
                    // the individual files found inside dropped folders.
                    TxtStatus.Text = $"Staged {_stagedEntries.Count} items.";
                }
            } catch (System.Exception ex) {
                TxtStatus.Text = ex.Message;
            }
        }

        private void DragOver(object? sender, DragEventArgs e)
        {
            if (e.DataTransfer.TryGetFiles() is not null) {
                // Copy is offered only when the drag carries a file list. Anything else is
                // refused.
                e.DragEffects = DragDropEffects.Copy;
            } else {
                e.DragEffects = DragDropEffects.None;
            }
        }

        private void AddStagedPath(string rootPath)
        {
            if (File.Exists(rootPath))
            {
                try {
                    // The size is read before either list is touched, so a file whose info cannot
                    // be read is skipped without leaving the two lists out of step.
                    long size = new FileInfo(rootPath).Length;
                    _stagedAbsolutePaths.Add(rootPath);
                    _stagedEntries.Add(new FileEntry { RelativePath = Path.GetFileName(rootPath), Size = size });
                } catch {}
            }
            else if (Directory.Exists(rootPath))
            {
                // IgnoreInaccessible skips unreadable subfolders instead of aborting the whole
                // enumeration.
                var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true };
                foreach (var file in Directory.GetFiles(rootPath, "*", options)) {
                    try {
                        long size = new FileInfo(file).Length;
                        _stagedAbsolutePaths.Add(file);
                        
                        // Paths are made relative to the dropped folder's parent, so the folder
                        // name is kept: dropping C:\data\photos gives photos/a.jpg. A root with no
                        // parent, such as a drive root, keeps the full path. Backslashes become
                        // forward slashes.
                        string? parent = Path.GetDirectoryName(rootPath);
                        string relativePath = parent != null ? Path.GetRelativePath(parent, file) : file;
                        relativePath = relativePath.Replace('\\', '/');
                        
                        _stagedEntries.Add(new FileEntry { RelativePath = relativePath, Size = size });
                    } catch {}
                }
            }
        }

        private async void BtnOpen_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open Ralnevio Archive",
                AllowMultiple = false
            });

            if (files.Count > 0)
            {
                string path = files[0].Path.LocalPath;
                // This is set before loading starts, so the SetButtons call at the end of RunTask
                // treats the window as being in archive mode.
                _currentArchive = path;
                RunTask("Opening Archive", () => {
                    var index = Chunker.GetArchiveIndex(path);
                    
                    Dispatcher.UIThread.InvokeAsync(() => {
                        GridFiles.ItemsSource = index;
                        BtnExtractAll.IsEnabled = index != null && index.Count > 0;
                        BtnExtractSelected.IsEnabled = index != null && index.Count > 0;

                        TxtStatus.Text = index != null ? $"Opened: {Path.GetFileName(path)} ({index.Count} files)" : "Failed to open archive.";
                        // Clearing the bar here makes RunTask's completion step skip its "Ready"
                        // text, so the "Opened" message stays visible.
                        ProgBar.IsIndeterminate = false;
                    });
                });
            }
        }

        private async void BtnExtractAll_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_currentArchive == null) return;

            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Destination Folder",
                AllowMultiple = false
            });

            if (folders.Count > 0)
            {
                string destDir = folders[0].Path.LocalPath;
                RunTask($"Extracting All", () => {
                    // A null entry name asks ExtractFile for every entry. BtnExtractSelected_Click
                    // passes a relative path instead.
                    Chunker.ExtractFile(_currentArchive, destDir, null, msg => UpdateProgress(msg));
                });
            }
        }

        private async void BtnExtractSelected_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (_currentArchive == null) return;
            
            // Only the single focused row is extracted, even if the grid allows more.
            var selected = GridFiles.SelectedItem as FileEntry;
            if (selected == null) return;

            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Destination Folder for Single File",
                AllowMultiple = false
            });

            if (folders.Count > 0)
            {
                string destDir = folders[0].Path.LocalPath;
                RunTask($"Extracting {selected.RelativePath}", () => {
                    Chunker.ExtractFile(_currentArchive, destDir, selected.RelativePath, msg => UpdateProgress(msg));
                });
            }
        }

        private void RunTask(string statusText, System.Action action)
        {
            TxtStatus.Text = statusText + "...";
            ProgBar.IsIndeterminate = true;
            
            SetButtons(false);

            // This local is written on the worker thread and read later inside the UI callback,
            // which lets an error message survive completion.
            bool hasError = false;

            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (System.Exception ex)
                {
                    hasError = true;
                    // The error is shown through the normal progress path. hasError then stops the
                    // finally block from overwriting it with "Ready".
                    UpdateProgress("Error: " + ex.Message);
                }
                finally
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // "Ready" replaces the status only after a success where no callback has
                        // already cleared the bar. Opening an archive does clear it, so its result
                        // text remains.
                        if (!hasError && ProgBar.IsIndeterminate) 
                        {
                            TxtStatus.Text = "Ready";
                        }
                        // This runs in every case, success or failure, so buttons are never left
                        // disabled after an operation.
                        ProgBar.IsIndeterminate = false;
                        SetButtons(true);
                    });
                }
            });
        }

        private void UpdateProgress(string msg)
        {
            // Native engine emits backspaces (\b) to clear terminal lines. Filter them out for the GUI.
            Dispatcher.UIThread.InvokeAsync(() => {
                // Blank messages are ignored so the status is never emptied. A message containing
                // a backspace is dropped entirely rather than cleaned.
                if (!string.IsNullOrWhiteSpace(msg) && !msg.Contains("\b")) {
                    TxtStatus.Text = msg;
                }
            });
        }

        private void SetButtons(bool enabled)
        {
            BtnCompress.IsEnabled = enabled;
            BtnOpen.IsEnabled = enabled;
            // The extract buttons are toggled only in archive mode. In staging mode they stay
            // disabled, even after RunTask re-enables the other buttons.
            if (_currentArchive != null) {
                BtnExtractAll.IsEnabled = enabled;
                BtnExtractSelected.IsEnabled = enabled;
            }
        }
    }
}
