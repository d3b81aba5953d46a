/*
 * Runs one patch cycle for a game client and keeps watch while the game runs. On load it creates
 * shortcuts and folders and reads the server status, then AutoCheckAndPatchAsync runs three steps
 * in order: DeleteOldFilesAsync removes paths the server lists, CrcAsync checks local files
 * against a hash list and fills download_list, and DoUpdateAsync downloads that list in parallel.
 * download_list is shared between the last two, so CrcAsync must run first. isPatchingStarted
 * blocks a second cycle, and isPatchingFinished enables Start and freezes the tray tooltip.
 * Starting the game hides the window and polls the game process every ten seconds; when the game
 * exits, the patcher either runs a new cycle (if an update was seen meanwhile) or shuts the
 * application down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Configure;
using Functions;

namespace GarsaVo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by AutoCheckAndPatchAsync and never cleared there, so any later call returns at
        /// once; only StartUpdateMonitorAsync resets it to allow another cycle.
        /// </summary>
        private bool isPatchingStarted = false;
        /// <summary>
        /// True only after every listed file is verified or downloaded; it gates btnStart and makes
        /// UpdateTrayTooltip a no-op so the final tooltip text stays.
        /// </summary>
        private bool isPatchingFinished = false;
        /// <summary>
        /// Loop condition of StartUpdateMonitorAsync; the loop clears it itself once the game
        /// process is gone.
        /// </summary>
        private bool isGameMonitorRunning = false;

        public MainWindow()
        {
            // Named controls such as label3 are only assigned inside InitializeComponent, so every
            // line below depends on it running first.
            this.InitializeComponent();
            
            label3.Content = "Starting Client...";
            label2.Content = "Checking Files...";
            
            // Placeholder 0..100 ranges; CrcAsync and DoUpdateAsync later reset the maxima to file
            // counts.
            progressBar1.Maximum = 100;
            progressBar1.Value = 0;
            percText1.Text = "0%";
            progressBar2.Maximum = 100;
            progressBar2.Value = 0;
            percText2.Text = "0/0";
            
            // Lets the borderless window be dragged from anywhere; see Window_MouseDown.
            this.MouseDown += Window_MouseDown;
        }

        /// <summary>
        /// Relative paths that failed the hash check. As a set, a path listed twice in the hash
        /// list is downloaded once. CrcAsync clears and refills it; DoUpdateAsync only reads it.
        /// </summary>
        private HashSet<string> download_list = new HashSet<string>();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Shortcut and folder setup run synchronously first, and server info is awaited before
        /// patching. The 50 ms delay yields to the dispatcher so "Ready." renders before
        /// AutoCheckAndPatchAsync overwrites the labels.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CheckAndCreateShortcuts();
            Check_Directories();
            label3.Content = "Connecting to server...";
            await InitializePatcherAsync();
            label3.Content = "Ready.";
            await Task.Delay(50);
            await AutoCheckAndPatchAsync();
        }

        /// <summary>
        /// Reads ActiveServerName and ActiveServerColor only after StartGenWebSiteAsync completes.
        /// The colour string goes through ColorConverter, so it must be a WPF colour such as
        /// "#FF00C000" or "Green"; anything else throws out of this method.
        /// </summary>
        private async Task InitializePatcherAsync()
        {
            await Config.StartGenWebSiteAsync();
            
            lblServerStatus.Content = Config.ActiveServerName;
            var statusColor = (Color)ColorConverter.ConvertFromString(Config.ActiveServerColor);
            lblStatusDot.Fill = new SolidColorBrush(statusColor);
            lblServerStatus.Foreground = new SolidColorBrush(statusColor);

            UpdateTrayTooltip(Config.ActiveServerName, 0);
        }

        /// <summary>
        /// Paths are relative, so they resolve against the current working directory, not the
        /// executable's folder. Each existence check only skips a call that would be a no-op
        /// anyway.
        /// </summary>
        private void Check_Directories()
        {
            if (!Directory.Exists("lib")) Directory.CreateDirectory("lib");
            if (!Directory.Exists("bgm")) Directory.CreateDirectory("bgm");
            if (!Directory.Exists("pack")) Directory.CreateDirectory("pack");
            if (!Directory.Exists("miles")) Directory.CreateDirectory("miles");
            if (!Directory.Exists("mark")) Directory.CreateDirectory("mark");
            if (!Directory.Exists("upload")) Directory.CreateDirectory("upload");

            if (!Directory.Exists("lib/encodings")) Directory.CreateDirectory("lib/encodings");
            if (!Directory.Exists("lib/xml")) Directory.CreateDirectory("lib/xml");
            if (!Directory.Exists("lib/xml/dom")) Directory.CreateDirectory("lib/xml/dom");
            if (!Directory.Exists("lib/xml/parsers")) Directory.CreateDirectory("lib/xml/parsers");
        }

        /// <summary>
        /// Returns true only when every usable list entry matches. It returns false in two cases:
        /// the list is missing or unusable (Start is also disabled and download_list stays empty),
        /// or some files need downloading. Callers tell these apart by download_list.Count. The
        /// code before Task.Run runs on the UI thread, so it sets labels directly.
        /// </summary>
        public async Task<bool> CrcAsync()
        {
            label3.Content = "Checking local files...";

            Funct funct = new Funct();
            string md5List = await funct.UrlGetContentsAsync(Config.ListWebSite);

            if (string.IsNullOrWhiteSpace(md5List))
            {
                File.AppendAllText("patch_error.txt", $"[Error: {DateTime.Now}] The patch list cannot be downloaded or is empty from the server.\n");
                MessageBox.Show("The patch list cannot be downloaded from the server!", "Patcher Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Dispatcher.Invoke(() => btnStart.IsEnabled = false);
                return false;
            }

            // Each line is "path hash" separated by spaces; extra columns are ignored and lines
            // with fewer than two are skipped. Example: "pack/a.eix 9f3c" checks pack/a.eix
            // against 9f3c.
            string[] lines = md5List.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            List<string[]> filesToCheck = new List<string[]>();

            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                string[] cols = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length < 2)
                    continue;

                string fileString = cols[0];
                string md5String = cols[1];
                // Entries that resolve outside the working directory, such as "../x.dll", are
                // dropped before any file access.
                if (!IsWithinFolder(Directory.GetCurrentDirectory(), fileString))
                    continue;
                filesToCheck.Add(new string[] { fileString, md5String });
            }

            // A non-empty list where every line was filtered out is reported as a format error,
            // not as "up to date".
            if (filesToCheck.Count == 0)
            {
                File.AppendAllText("patch_error.txt", $"[Error: {DateTime.Now}] The patch list format is invalid or contains no files.\n");
                MessageBox.Show("The patch list format is invalid!", "Patcher Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Dispatcher.Invoke(() => btnStart.IsEnabled = false);
                return false;
            }

            // totalFiles is at least 1 here, because of the check above.
            int totalFiles = filesToCheck.Count;
            progressBar2.Maximum = totalFiles > 0 ? totalFiles : 1;
            progressBar2.Value = 0;
            percText2.Text = $"0/{totalFiles}";
            
            int processedCount = 0;
            download_list.Clear();
            // Parallel workers add to a ConcurrentBag because HashSet is not thread-safe; the bag
            // is copied into download_list after all workers finish.
            var concurrentDownloadList = new ConcurrentBag<string>();

            await Task.Run(() =>
            {
                // Limits concurrent hash checks to one per logical processor.
                var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                Parallel.ForEach(filesToCheck, options, (file) =>
                {
                    // An exception while checking a file is swallowed. That file still counts as
                    // processed but is not queued, so a file that cannot be read is treated as
                    // current.
                    try
                    {
                        string fileName = file[0];
                        string expectedMd5 = file[1];
                        Funct localFunct = new Funct();
                        
                        if (!localFunct.Md5FileCompare(fileName, expectedMd5))
                        {
                            concurrentDownloadList.Add(fileName);
                        }
                    }
                    catch { }

                    // The shared counter uses Interlocked. The UI is refreshed on every 20th file
                    // and on the last one: for 45 files, at 20, 40 and 45. The posts go out
                    // asynchronously so workers never wait for the UI thread.
                    int current = Interlocked.Increment(ref processedCount);
                    int displayProgress = current > totalFiles ? totalFiles : current;

                    if (current % 20 == 0 || current == totalFiles)
                    {
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            progressBar2.Value = displayProgress;
                            // Percentage from the count: 40 of 45 gives (int)88.9 = 88%. During
                            // checking percText2 shows a percentage; DoUpdateAsync later shows
                            // "done/total" in it.
                            int percentage = (int)((double)displayProgress / totalFiles * 100);
                            if (percentage > 100) percentage = 100;
                            percText2.Text = $"{percentage}%";
                            label2.Content = $"Checking [{displayProgress}/{totalFiles}]";
                        });
                    }
                });
            });

            // Merged only after Parallel.ForEach has returned, so no worker is still adding to the
            // bag.
            foreach (string item in concurrentDownloadList)
            {
                download_list.Add(item);
            }

            foreach (string downloadFile in download_list)
            {
                letoltesLista.AppendText("[UPDATE] " + downloadFile + "\n");
            }
            if (download_list.Count > 0)
            {
                letoltesLista.ScrollToEnd();
            }

            // Empty list means nothing to download.
            return (download_list.Count == 0);
        }

        /// <summary>
        /// Downloads each path in download_list from Config.UpdateWebSite plus that path into the
        /// same relative local path. Up to 16 run at once, each with up to three attempts, while a
        /// background loop reports speed once a second. isPatchingFinished is set only if every
        /// file succeeded. It must run after CrcAsync has filled download_list.
        /// </summary>
        public async Task DoUpdateAsync()
        {
            letoltesLista.Clear();
            label3.Content = "Starting download...";
            progressBar1.Value = 0;
            progressBar1.Maximum = download_list.Count > 0 ? download_list.Count : 1;
            percText1.Text = "0%";
            
            progressBar2.Value = 0;
            progressBar2.Maximum = download_list.Count > 0 ? download_list.Count : 1;
            percText2.Text = $"0/{download_list.Count}";

            // These counters are shared by all download tasks and the speed loop, so they are only
            // changed through Interlocked.
            int downloadedCount = 0;
            long totalBytesDownloaded = 0;
            bool isDownloading = true;
            bool globalDownloadSuccess = true;

            // Samples the byte counter once a second; the difference is the speed. Example:
            // 5,242,880 new bytes in a second gives 5.00 MB/s. The loop ends on the first tick
            // after isDownloading is cleared.
            Task speedTask = Task.Run(async () =>
            {
                long lastBytes = 0;
                while (isDownloading)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    if (!isDownloading) break;

                    long currentBytes = Interlocked.Read(ref totalBytesDownloaded);
                    long bytesPerSecond = currentBytes - lastBytes;
                    lastBytes = currentBytes;
                    double mbps = bytesPerSecond / (1024.0 * 1024.0);

                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (!isDownloading) return;
                        string speedText;
                        if (mbps < 0.01)
                        {
                            label3.Content = "Download Speed: < 0.01 MB/s";
                            speedText = "< 0.01 MB/s";
                        }
                        else
                        {
                            label3.Content = $"Download Speed: {mbps:0.00} MB/s";
                            speedText = $"{mbps:0.00} MB/s";
                        }
                        // The tray shows progress as the percentage of files finished, read from
                        // progressBar1 on the UI thread.
                        int curProgress = progressBar1.Maximum > 0 ? (int)((progressBar1.Value / progressBar1.Maximum) * 100) : 0;
                        UpdateTrayTooltip("Downloading...", curProgress, speedText);
                    });
                    
                }
            });

            // All tasks are created up front, but each waits here, so at most 16 files transfer at
            // the same time.
            var semaphore = new SemaphoreSlim(16);

            try
            {
                var tasks = new List<Task>();
                foreach (var fileToDownload in download_list)
                {
                    tasks.Add(Task.Run(async () =>
                    {
                        await semaphore.WaitAsync().ConfigureAwait(false);
                        // The task runs on a pool thread, so log lines are posted to the
                        // dispatcher instead of touching the TextBox directly.
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            letoltesLista.AppendText("➜ " + fileToDownload + "\n");
                            letoltesLista.ScrollToEnd();
                        });
                        
                        bool success = false;
                        // Up to three attempts. An exception waits 500 ms before retrying; a
                        // non-success status code throws nothing, so the next attempt starts at
                        // once.
                        int retries = 3;
                        for (int i = 0; i < retries && !success; i++)
                        {
                            try
                            {
                                // Creates parent folders for nested paths such as "pack/sub/file";
                                // a bare file name has an empty directory part and skips this.
                                string dirPath = Path.GetDirectoryName(fileToDownload);
                                if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
                                    Directory.CreateDirectory(dirPath);

                                // ResponseHeadersRead returns once headers arrive, so the body is
                                // streamed in chunks instead of being buffered whole in memory.
                                using (var response = await Config.Client.GetAsync(Config.UpdateWebSite + fileToDownload, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                                {
                                    if (response.IsSuccessStatusCode)
                                    {
                                        using (var streamToReadFrom = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                        using (var streamToWriteTo = new FileStream(fileToDownload, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 1048576, useAsync: true))
                                        {
                                            byte[] buffer = new byte[81920];
                                            int bytesRead;
                                            while ((bytesRead = await streamToReadFrom.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                                            {
                                                await streamToWriteTo.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
                                                // Counted per chunk so the speed loop sees progress
                                                // within a file, not only when a file completes.
                                                Interlocked.Add(ref totalBytesDownloaded, bytesRead);
                                            }
                                        }
                                        success = true;
                                    }
                                }
                            }
                            catch
                            {
                                await Task.Delay(500).ConfigureAwait(false);
                            }
                        }

                        // A failed file only clears the shared success flag; the other downloads
                        // carry on.
                        if (!success)
                        {
                            globalDownloadSuccess = false;
                            Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                letoltesLista.AppendText("[ERROR] Failed to download: " + fileToDownload + "\n");
                            });
                        }
                        else
                        {
                            // Only successful files advance progressBar1, so with any failure the
                            // bar never reaches its maximum.
                            int currentDownload = Interlocked.Increment(ref downloadedCount);
                            Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                progressBar1.Value = currentDownload;
                                int p1 = (int)((progressBar1.Value / progressBar1.Maximum) * 100);
                                if (p1 > 100) p1 = 100;
                                percText1.Text = $"{p1}%";

                                progressBar2.Maximum = progressBar1.Maximum;
                                progressBar2.Value = currentDownload;
                                percText2.Text = $"{currentDownload}/{(int)progressBar1.Maximum}";
                                label2.Content = $"Downloading [{currentDownload}/{(int)progressBar1.Maximum}]";
                            });
                        }

                        semaphore.Release();
                    }));
                }

                // Because of ConfigureAwait(false), the code after this point can run off the UI
                // thread, which is why the final UI update goes through Dispatcher.Invoke.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            finally
            {
                semaphore.Dispose();
            }

            // Stopping and awaiting the speed loop before the final labels means no later speed
            // tick overwrites them; the posted callback also re-checks isDownloading.
            isDownloading = false;
            await speedTask;
            // Cleared so a later tooltip does not show a speed from this run.
            lastKnownSpeed = "";

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (globalDownloadSuccess)
                {
                    letoltesLista.AppendText($"[OK] All files ({download_list.Count}) downloaded successfully!\n");
                    letoltesLista.ScrollToEnd();
                    label3.Content = "Game start possible";
                    label2.Content = "All files downloaded.";
                    isPatchingFinished = true;
                    myNotifyIcon.ToolTipText = "All files downloaded.";
                }
                else
                {
                    MessageBox.Show("Some files failed to download from the server.\nPlease restart the Patcher or check your internet connection!", "Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    label3.Content = "Update failed!";
                    label2.Content = "Some files are missing.";
                }
            });
        }

        /// <summary>
        /// The last non-empty speed passed in, reused by calls that give none.
        /// </summary>
        private string lastKnownSpeed = "0 KB/s";

        /// <summary>
        /// Builds a tooltip with status, whole-percent progress and an optional speed line. The
        /// speed is chosen in three ways: status "Ready." or containing "Checking" clears it; a
        /// given speed is stored; otherwise the stored one is reused. Example: ("Downloading...",
        /// 40, "1.25 MB/s") then ("Downloading...", 50) shows 1.25 MB/s both times.
        /// </summary>
        public void UpdateTrayTooltip(string status, double progress, string speed = "")
        {
            if (isPatchingFinished)
                return;

            string displaySpeed = speed;

            if (status == "Ready." || status.Contains("Checking"))
            {
                displaySpeed = "";
                lastKnownSpeed = "";
            }
            else if (!string.IsNullOrEmpty(speed))
            {
                lastKnownSpeed = speed;
            }
            else
            {
                displaySpeed = lastKnownSpeed;
            }

            // F0 rounds the progress, so 42.6 shows as 43%.
            string tooltip = $"LorleTec Patcher\nPatcher Server Status: {status}\nOverall Progress: {progress:F0}%";
            if (!string.IsNullOrEmpty(displaySpeed) && displaySpeed != "0 KB/s")
            {
                tooltip += $"\nDownload Speed: {displaySpeed}";
            }
            myNotifyIcon.ToolTipText = tooltip;
        }

        /// <summary>
        /// Parses the same list as CrcAsync, but in sequence and without touching the UI. It stops
        /// at the first missing or mismatching file and returns true. Any exception, including a
        /// failed or empty fetch, yields false, so the game monitor sees no update.
        /// </summary>
        private async Task<bool> IsUpdateAvailableSilentlyAsync()
        {
            try
            {
                Funct mainFunct = new Funct();
                string md5List = await mainFunct.UrlGetContentsAsync(Config.ListWebSite);
                string[] lines = md5List.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] cols = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (cols.Length < 2) continue;

                    string fileString = cols[0];
                    string md5String = cols[1];

                    if (!IsWithinFolder(Directory.GetCurrentDirectory(), fileString)) continue;
                    // A missing file counts as an update without hashing.
                    if (!File.Exists(fileString)) return true;
                    if (!mainFunct.Md5FileCompare(fileString, md5String)) return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One cycle: delete, then check, then download. Both buttons are disabled throughout.
        /// Options is re-enabled at the end of every path, and Start only when all files are
        /// current. When CrcAsync failed on the list itself, download_list is empty and only
        /// Options comes back.
        /// </summary>
        private async Task AutoCheckAndPatchAsync()
        {
            if (isPatchingStarted) return;
            isPatchingStarted = true;
            isPatchingFinished = false;
            try
            {
                btnOptions.IsEnabled = false;
                btnStart.IsEnabled = false;
                btnOptions.Opacity = 0.5;
                btnStart.Opacity = 0.5;

                progressBar1.Maximum = 100;
                progressBar1.Value = 0;
                percText1.Text = "0%";
                label3.Content = "Preparing to update...";
                
                progressBar2.Maximum = 100;
                progressBar2.Value = 0;
                percText2.Text = "0/0";
                label2.Content = "Scanning and cleaning up old files...";
                
                // Yields once so the reset bars and labels render before network work begins.
                await Task.Delay(50);

                await DeleteOldFilesAsync();

                bool isUpToDate = await CrcAsync();
                if (isUpToDate)
                {
                    label3.Content = "Game start possible";
                    label2.Content = "All files are up to date.";
                    isPatchingFinished = true;
                    myNotifyIcon.ToolTipText = "All files are up to date.";
                    btnOptions.IsEnabled = true;
                    btnStart.IsEnabled = true;
                    btnOptions.Opacity = 1.0;
                    btnStart.Opacity = 1.0;
                }
                else
                {
                    if (download_list.Count > 0)
                    {
                        label3.Content = "Update available...";
                        await DoUpdateAsync();
                        // DoUpdateAsync sets isPatchingFinished only when every file downloaded,
                        // so after a partial failure Start stays disabled.
                        if (isPatchingFinished)
                        {
                            btnStart.IsEnabled = true;
                            btnStart.Opacity = 1.0;
                        }
                        btnOptions.IsEnabled = true;
                        btnOptions.Opacity = 1.0;
                    }
                    else
                    {
                        btnOptions.IsEnabled = true;
                        btnOptions.Opacity = 1.0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Appends message and stack trace to patch_error.txt in the working directory.
                // isPatchingStarted remains true, so no further automatic cycle runs until the
                // game monitor resets it.
                string errorDetails = $"[Time: {DateTime.Now}]\n" +
                                      $"Message: {ex.Message}\n" +
                                      $"Stack Trace:\n{ex.StackTrace}\n\n" +
                                      $"--------------------------------------------------\n";
                File.AppendAllText("patch_error.txt", errorDetails);

                MessageBox.Show("An error occurred while patching! The details have been saved to the patch_error.txt file.", "GarneRix Patcher Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnOptions.IsEnabled = true;
                btnOptions.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Launcher[0] is the executable path and Launcher[1] its arguments; if the file is absent,
        /// the click does nothing. After a start, the window hides and the monitor is started
        /// without awaiting, so this handler returns while monitoring continues.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (File.Exists(Config.Launcher[0]))
                {
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        FileName = Config.Launcher[0],
                        Arguments = Config.Launcher[1]
                    };
                    Process.Start(psi);
                    this.Hide();

                    // The monitor matches processes by name without extension, e.g. "game.exe" is
                    // watched as "game".
                    string exeName = Path.GetFileNameWithoutExtension(Config.Launcher[0]);
                    StartUpdateMonitorAsync(exeName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to start the game!\nError: " + ex.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Looks for the configuration tool next to the executable, then further up.
        /// Directory.GetParent on a base path ending in a separator returns that same folder, so
        /// base "C:\G\bin\Release\" falls back to "C:\G". The window stays hidden until the tool
        /// exits.
        /// </summary>
        private async void btnOptions_Click(object sender, RoutedEventArgs e)
        {
            btnOptions.IsEnabled = false;
            btnStart.IsEnabled = false;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = Path.Combine(baseDir, Config.ConfigureClientPath);

            if (!File.Exists(configPath))
            {
                configPath = Path.Combine(Directory.GetParent(baseDir)?.Parent?.Parent?.FullName ?? baseDir, Config.ConfigureClientPath);
            }

            if (File.Exists(configPath))
            {
                try
                {
                    this.Hide();

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = configPath,
                        WorkingDirectory = Path.GetDirectoryName(configPath),
                        UseShellExecute = true
                    };

                    var process = Process.Start(startInfo);
                    if (process != null)
                    {
                        // WaitForExit blocks, so it runs on a pool thread and the UI thread stays
                        // free.
                        await Task.Run(() =>
                        {
                            process.WaitForExit();
                        });
                    }

                    this.Show();
                    this.Activate();
                }
                catch (Exception ex)
                {
                    this.Show();
                    MessageBox.Show("Failed to start the configuration tool!\nError: " + ex.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("The configuration file could not be found:\n" + Config.ConfigureClientPath + "\n\nPlease wait for the patcher to finish downloading it, or check your game directory.", "File Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            btnOptions.IsEnabled = true;
            // Start is re-enabled only if the patch cycle had completed before the tool was
            // opened.
            btnStart.IsEnabled = isPatchingFinished;
        }

        /// <summary>
        /// Fetches a list of obsolete paths from Config.DelWebSite, trying twice, and deletes those
        /// files or folders relative to the executable's folder. CrcAsync, by contrast, resolves
        /// paths against the working directory. Every failure is logged to patch_error.txt; nothing
        /// is thrown to the caller.
        /// </summary>
        private async Task DeleteOldFilesAsync()
        {
            try
            {
                string content = string.Empty;
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

                try
                {
                    using (var response = await Config.Client.GetAsync(Config.DelWebSite))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            content = await response.Content.ReadAsStringAsync();
                        }
                    }
                }
                catch { }

                // The second attempt is the same request, used only if the first threw, failed or
                // returned blank text.
                if (string.IsNullOrWhiteSpace(content))
                {
                    try
                    {
                        using (var response = await Config.Client.GetAsync(Config.DelWebSite))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                content = await response.Content.ReadAsStringAsync();
                            }
                        }
                    }
                    catch { }
                }

                // An empty list is a normal outcome, not an error.
                if (string.IsNullOrWhiteSpace(content))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        letoltesLista.AppendText($"[OPTIMIZE] No old files to clean up.\n");
                        letoltesLista.ScrollToEnd();
                    });
                    return;
                }

                var lines = content.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                await Task.Run(() =>
                {
                    bool headerPrinted = false;
                    foreach (string line in lines)
                    {
                        string targetPath = line.Trim(new[] { '\r', '\n', ' ', '\t', '\uFEFF' });
                        if (string.IsNullOrEmpty(targetPath)) continue;

                        // Leading slashes are removed because Path.Combine drops the base when its
                        // second argument is rooted; "/pack/old" becomes "pack/old" under
                        // baseDirectory.
                        string relativePath = targetPath.TrimStart(new[] { '/', '\\' });
                        if (!IsWithinFolder(baseDirectory, relativePath)) continue;
                        string fullPath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));

                        // A trailing slash or an existing folder marks a directory. A
                        // slash-terminated path that does not exist matches no branch and is
                        // skipped.
                        bool isDirectory = targetPath.EndsWith("/") || targetPath.EndsWith("\\") || Directory.Exists(fullPath);

                        if (isDirectory)
                        {
                            if (Directory.Exists(fullPath))
                            {
                                try
                                {
                                    // Empty folders are deleted without a log line.
                                    bool wasEmpty = Directory.GetFileSystemEntries(fullPath).Length == 0;
                                    ForceDeleteDirectory(fullPath);

                                    if (!wasEmpty)
                                    {
                                        // headerPrinted is set inside the UI callback, so the
                                        // cleanup header is printed before the first deletion
                                        // line.
                                        Application.Current.Dispatcher.InvokeAsync(() =>
                                        {
                                            if (!headerPrinted)
                                            {
                                                letoltesLista.AppendText($"[OPTIMIZE] Starting file cleanup...\n");
                                                headerPrinted = true;
                                            }
                                            letoltesLista.AppendText($"[OPTIMIZE] Deleted folder: {targetPath}\n");
                                            letoltesLista.ScrollToEnd();
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    File.AppendAllText("patch_error.txt", $"[Error] Could not delete folder: {ex.Message}\n");
                                }
                            }
                        }
                        else if (File.Exists(fullPath))
                        {
                            try
                            {
                                // Clearing read-only first keeps File.Delete from refusing
                                // read-only files.
                                File.SetAttributes(fullPath, FileAttributes.Normal);
                                File.Delete(fullPath);

                                Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    if (!headerPrinted)
                                    {
                                        letoltesLista.AppendText($"[OPTIMIZE] Starting file cleanup...\n");
                                        headerPrinted = true;
                                    }
                                    letoltesLista.AppendText($"[OPTIMIZE] Deleted file: {targetPath}\n");
                                    letoltesLista.ScrollToEnd();
                                });
                            }
                            catch (Exception ex)
                            {
                                File.AppendAllText("patch_error.txt", $"[Error] Could not delete file: {ex.Message}\n");
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                File.AppendAllText("patch_error.txt", $"[Error] Cleanup process failed: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Normalizes both paths and appends a separator to the root, so base "C:\game" does not
        /// accept "C:\gamedata\x". The comparison ignores case. Example: base "C:\game\" and "..\x"
        /// resolve to "C:\x", which returns false.
        /// </summary>
        private static bool IsWithinFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, path));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears attributes and deletes files one by one, recurses into subfolders and swallows
        /// per-item errors. The final Delete(true) removes whatever remains, and any exception it
        /// throws reaches the caller.
        /// </summary>
        private void ForceDeleteDirectory(string dirPath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            if (!dirInfo.Exists) return;

            foreach (FileInfo file in dirInfo.GetFiles())
            {
                try
                {
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                }
                catch { }
            }

            foreach (DirectoryInfo subDir in dirInfo.GetDirectories())
            {
                try
                {
                    ForceDeleteDirectory(subDir.FullName);
                }
                catch { }
            }

            dirInfo.Attributes = FileAttributes.Normal;
            dirInfo.Delete(true);
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            // Opens the configured address through the shell; any failure is ignored.
            try { Process.Start(new ProcessStartInfo { FileName = Config.Website, UseShellExecute = true }); } catch { }
        }

        private void btnDiscord_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo { FileName = Config.Discord2, UseShellExecute = true }); } catch { }
        }

        private void btnTopDiscord_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo { FileName = Config.Discord1, UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Ends the whole application, not just this window.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e) { Application.Current.Shutdown(); }
        private void btnMinimize_Click(object sender, RoutedEventArgs e) { this.WindowState = WindowState.Minimized; }
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the button check.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void btnFacebook_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo { FileName = Config.Facebook, UseShellExecute = true }); } catch { }
        }

        private void btnInstagram_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo { FileName = Config.Instagram, UseShellExecute = true }); } catch { }
        }

        private void btnTikTok_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo { FileName = Config.TikTok, UseShellExecute = true }); } catch { }
        }

        private void TrayOpen_Click(object sender, RoutedEventArgs e)
        {
            // Re-shows the window hidden by btnStart_Click or btnOptions_Click and restores it
            // from minimized.
            this.Show();
            this.WindowState = WindowState.Normal;
        }

        private void TrayExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Polls every 10 s. When the name is "launcher", a second fixed process name also counts
        /// as running. The first three absent polls (about 30 s) are ignored so the game has time
        /// to start; once it is seen, the grace counter is set to 3 and the next absence ends the
        /// loop. On exit, a pending update shows the window and runs a new cycle; otherwise the
        /// application shuts down.
        /// </summary>
        private async Task StartUpdateMonitorAsync(string processName)
        {
            isGameMonitorRunning = true;
            bool updatePending = false;
            bool updateNotified = false;
            DateTime lastWebCheck = DateTime.Now;
            int startupGracePeriod = 0;

            while (isGameMonitorRunning)
            {
                await Task.Delay(10000);
                bool isRunning = Process.GetProcessesByName(processName).Length != 0;

                if (!isRunning && processName.Equals("launcher", StringComparison.OrdinalIgnoreCase))
                {
                    isRunning = Process.GetProcessesByName("metin2client").Length != 0;
                }

                if (!isRunning && startupGracePeriod < 3)
                {
                    startupGracePeriod++;
                    continue;
                }

                if (!isRunning)
                {
                    isGameMonitorRunning = false;

                    if (updatePending)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.Show();
                            this.WindowState = WindowState.Normal;
                        });
                        isPatchingStarted = false;
                        await AutoCheckAndPatchAsync();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Application.Current.Shutdown();
                        });
                    }
                }
                else
                {
                    startupGracePeriod = 3;
                    // Once an update is pending, no further checks run and the notice is shown
                    // only once.
                    if (!updatePending)
                    {
                        // lastWebCheck starts at the launch time, so the first silent check
                        // happens at least five minutes after the game starts, and later ones at
                        // most every five minutes.
                        if ((DateTime.Now - lastWebCheck).TotalMinutes >= 5)
                        {
                            lastWebCheck = DateTime.Now;
                            if (await IsUpdateAvailableSilentlyAsync())
                            {
                                updatePending = true;
                                if (!updateNotified)
                                {
                                    updateNotified = true;
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        MessageBox.Show("A new update is available!\nOnce you close the game, the patcher will automatically start updating.", "LorleTec Update", MessageBoxButton.OK, MessageBoxImage.Information);
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a desktop shortcut and a Start-menu shortcut pointing at the running executable,
        /// on every launch. If an all-users shortcut already exists, it is rewritten and any
        /// per-user duplicate is deleted; otherwise the per-user one is written. The shell COM
        /// object is late-bound through dynamic; if its ProgID is not registered, the method
        /// returns silently.
        /// </summary>
        private void CheckAndCreateShortcuts()
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string commonDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                string userShortcutPath = Path.Combine(desktopPath, "LORLETEC.lnk");
                string commonShortcutPath = Path.Combine(commonDesktopPath, "LORLETEC.lnk");

                string exePath = Process.GetCurrentProcess().MainModule.FileName;
                string workingDir = AppDomain.CurrentDomain.BaseDirectory;
                
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                dynamic shell = Activator.CreateInstance(shellType);

                bool commonShortcutExists = File.Exists(commonShortcutPath);
                bool userShortcutExists = File.Exists(userShortcutPath);

                if (commonShortcutExists && userShortcutExists)
                {
                    try { File.Delete(userShortcutPath); } catch { }
                }

                string targetShortcutPath = commonShortcutExists ? commonShortcutPath : userShortcutPath;

                dynamic desktopShortcut = shell.CreateShortcut(targetShortcutPath);
                desktopShortcut.TargetPath = exePath;
                desktopShortcut.WorkingDirectory = workingDir;
                // ",0" selects the first icon resource inside the executable.
                desktopShortcut.IconLocation = $"{exePath},0";
                desktopShortcut.Save();

                string userProgramsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "LORLETEC");
                string commonProgramsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "LORLETEC");
                string userStartMenuShortcutPath = Path.Combine(userProgramsDir, "LORLETEC.lnk");
                string commonStartMenuShortcutPath = Path.Combine(commonProgramsDir, "LORLETEC.lnk");

                bool commonStartMenuExists = File.Exists(commonStartMenuShortcutPath);
                bool userStartMenuExists = File.Exists(userStartMenuShortcutPath);

                if (commonStartMenuExists && userStartMenuExists)
                {
                    try { File.Delete(userStartMenuShortcutPath); } catch { }
                }

                string targetDir = commonStartMenuExists ? commonProgramsDir : userProgramsDir;
                string targetStartMenuPath = commonStartMenuExists ? commonStartMenuShortcutPath : userStartMenuShortcutPath;

                // Only the per-user folder can be missing here, since an all-users target is
                // chosen only when its shortcut already exists.
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                dynamic startMenuShortcut = shell.CreateShortcut(targetStartMenuPath);
                startMenuShortcut.TargetPath = exePath;
                startMenuShortcut.WorkingDirectory = workingDir;
                startMenuShortcut.IconLocation = $"{exePath},0";
                startMenuShortcut.Save();
            }
            catch (Exception ex)
            {
                File.AppendAllText("patch_error.txt", $"[Error] Shortcut creation failed: {ex.Message}\n");
            }
        }
    }
}
