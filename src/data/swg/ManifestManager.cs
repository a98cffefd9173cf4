/*
 * Installs and patches the SWG client by comparing a remote JSON manifest with the install folder
 * by MD5. CheckAndUpdateFiles and RunPatchUpdate share one path: fetch a manifest, pick out
 * missing or mismatched files, download each into a fresh temp staging folder and re-hash it, then
 * copy the staged tree into the install folder. If that copy is denied, an elevated launcher
 * process is started with both paths, this application shuts down, and the staging folder is left
 * for that process. Progress goes out as snapshots of a shared DownloadItem.
 */
using DrataZa.appdata;
using DrataZa.data.config;
using DrataZa.data.wotlk;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows;
using Application = System.Windows.Application;

namespace DrataZa.data.swg
{
    public static class ManifestManager
    {
        // ---------------- URL + config ----------------
        private static readonly string BaseUrl = "http://swgclient.vexgate.example/SWG-AncientEmpire/";
        private static readonly string ManifestFile = "manifest.json";
        /// <summary>
        /// CompleteInstall sets both this flag and ConfigFileVariables.SWGInstalled; only the
        /// latter is saved.
        /// </summary>
        public static bool SWGInstalled = false;
        public static bool SWGUpdate = false;

        /// <summary>
        /// One shared HttpClient serves the manifest and every file download, so connections are
        /// reused across calls.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();


        /// <summary>
        /// Marks the install done and saves it, then updates the page through the dispatcher,
        /// because callers reach this after ConfigureAwait(false) away from the UI thread.
        /// </summary>
        internal static void CompleteInstall()
        {
            SWGInstalled = true;
            ConfigFileVariables.SWGInstalled = true;
            ConfigManager.SaveConfig();
            Application.Current.Dispatcher.Invoke(() =>
            {
                PageHandler.SWGPageREF.setButtonText();
                PageHandler.SWGPageREF.FileNameTextBlock.Visibility = Visibility.Hidden;
            });

        }
        /// <summary>
        /// Shows the box modally on the UI thread; Invoke blocks the calling background thread
        /// until the box is closed.
        /// </summary>
        internal static void ShowError(string msg)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                AppMessageBox messageBox = new AppMessageBox("ERROR", msg);
                messageBox.ShowDialog();
            });
        }


        // ==========================================================
        // FULL (main) SWG UPDATE: stage to %TEMP%, verify, elevate if needed
        // ==========================================================
        public static async Task CheckAndUpdateFiles(IProgress<DownloadItem>? progress, DownloadItem boundItem)
        {
            // A GUID-named folder per run keeps concurrent or leftover staging trees apart.
            string stagingRoot = NewStagingRoot("full");
            // Set once the elevated process owns the staging folder; the finally block then leaves
            // it on disk for that process.
            bool handedToHelper = false;
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PageHandler.SWGPageREF.FileSizeTextBlock.Visibility = Visibility.Hidden;
                });
                boundItem.FileName = "Verifying file manifest...";
                // A progress handler may run later on another thread, so a snapshot is sent rather
                // than boundItem itself, which keeps changing.
                progress?.Report(CloneProgress(boundItem));

                var manifest = await DownloadManifest().ConfigureAwait(false);
                // A null result covers both network and JSON failures, because DownloadManifest
                // catches them.
                if (manifest?.Manifest == null || manifest.Manifest.Count == 0)
                {
                    ShowError($"Failed to download or parse manifest.\nTry restarting download; if it persists, contact admin.\nManifest: {ManifestFile}");
                    Application.Current.Dispatcher.Invoke(() => PageHandler.SWGPageREF.FileNameTextBlock.Text = "");
                    return;
                }

                // Determine what actually needs download
                var work = new List<ManifestFile>();
                foreach (var file in manifest.Manifest)
                {
                    string localPath = Path.Combine(ConfigFileVariables.SWGInstallDirectory, file.Path);
                    // Missing files and hash mismatches are queued; an entry with no hash only
                    // needs to exist, because VerifyFileHash accepts any file then.
                    bool needs = (!File.Exists(localPath)) || !VerifyFileHash(localPath, file.Hash);
                    if (needs) work.Add(file);
                    else
                    {
                        boundItem.FileName = $"Checking: {file.Name}";
                        boundItem.FileSize = file.Size;
                        boundItem.BytesRemaining = 0;
                        progress?.Report(CloneProgress(boundItem));
                    }
                }

                // Nothing to download still counts as a finished install.
                if (work.Count == 0)
                {
                    CompleteInstall(); // already up-to-date
                    return;
                }

                // Download into staging
                Directory.CreateDirectory(stagingRoot);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PageHandler.SWGPageREF.FileSizeTextBlock.Visibility = Visibility.Visible;
                });

                foreach (var file in work)
                {
                    string stagingPath = PathInside(stagingRoot, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(stagingPath)!);

                    // An entry's own Url takes precedence; otherwise its relative path is appended
                    // to the base URL.
                    string url = string.IsNullOrWhiteSpace(file.Url) ? (BaseUrl + file.Path) : file.Url;

                    await DownloadFileWithProgress(url, stagingPath, file.Size, progress, boundItem)
                        .ConfigureAwait(false);

                    // One bad download aborts the whole run: the catch shows the message and
                    // finally deletes the staging folder, so no partial set reaches the install
                    // folder.
                    if (!VerifyFileHash(stagingPath, file.Hash))
                        throw new InvalidOperationException($"Hash mismatch for {file.Name ?? file.Path}. Download may be corrupted.");
                }

                // The size stays shown until the last file is in
                await Task.Delay(10).ConfigureAwait(false);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PageHandler.SWGPageREF.FileSizeTextBlock.Visibility = Visibility.Hidden;
                });

                // Apply: direct copy if we have write; else elevate to worker, which then owns the
                // staging folder and finishes the install
                handedToHelper = !await ApplyStagedPayloadOrElevate(stagingRoot, ConfigFileVariables.SWGInstallDirectory)
                    .ConfigureAwait(false);

                if (!handedToHelper) CompleteInstall();
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AppMessageBox msgBox = new AppMessageBox("ERROR", ex.Message + "\nLauncher timed out or failed. Try restarting download; if it persists, contact admin.");
                    msgBox.ShowDialog();
                });
            }
            finally
            {
                // Delete errors are swallowed so cleanup cannot replace the earlier exception or
                // outcome.
                try { if (!handedToHelper && Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, recursive: true); } catch { }
            }
        }


        /// <summary>
        /// Snapshot of the three displayed fields, used for progress reports.
        /// </summary>
        internal static DownloadItem CloneProgress(DownloadItem item) => new DownloadItem
        {
            FileName = item.FileName,
            FileSize = item.FileSize,
            BytesRemaining = item.BytesRemaining
        };



        // =========================
        // Manifest & Downloads
        // =========================
        internal static async Task<ManifestData?> DownloadManifest(string? manifestFile = null, string? baseUrl = null)
        {
            // The defaults select the full manifest; patch callers pass only a file name, so both
            // manifests come from the same base URL.
            manifestFile ??= ManifestFile;
            baseUrl ??= BaseUrl;
            try
            {
                // Any failure, whether HTTP or parse, is written to the console and returns null,
                // so callers cannot tell which it was.
                string response = await http.GetStringAsync(baseUrl + manifestFile).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<ManifestData>(response);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading manifest: " + ex.Message);
                return null;
            }
        }

        // For the progress dialog: throttled progress & named "Downloading: x"
        // Leaves "Checking: x" behavior intact in callers for already-up-to-date files.
        internal static async Task DownloadFileWithProgress(
           string url, string destination, long totalSize,
           IProgress<DownloadItem>? progress, DownloadItem boundItem)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // rather than being buffered in memory; a non-success status throws.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            string fileName = Path.GetFileName(destination);
            // The manifest size wins; without it the Content-Length header is used, and with
            // neither the total is 0 and the remaining count stays 0.
            long totalBytes = totalSize > 0 ? totalSize : resp.Content.Headers.ContentLength ?? 0;

            using var fileStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
            using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);

            var buffer = new byte[81920];
            long totalRead = 0;

            boundItem.FileName = $"Downloading: {fileName}";
            boundItem.FileSize = totalBytes;

            var sw = Stopwatch.StartNew();
            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
                totalRead += bytesRead;

                boundItem.BytesRemaining = (totalBytes > 0) ? totalBytes - totalRead : 0;

                // Reports are sent at most about every 100 ms, so a fast link reading 81,920-byte
                // chunks many times a second still sends about ten a second; boundItem itself
                // changes on every chunk.
                if (sw.ElapsedMilliseconds >= 100)
                {
                    progress?.Report(new DownloadItem
                    {
                        FileName = boundItem.FileName,
                        FileSize = boundItem.FileSize,
                        BytesRemaining = boundItem.BytesRemaining
                    });
                    sw.Restart();
                }
            }

            // A final report with zero remaining marks the file complete, even when the last chunk
            // fell inside the throttle window.
            progress?.Report(new DownloadItem
            {
                FileName = boundItem.FileName,
                FileSize = boundItem.FileSize,
                BytesRemaining = 0
            });
        }

        // =========================
        // Hash Validation (MD5)
        // =========================
        internal static bool VerifyFileHash(string filePath, string? expectedHash)
        {
            // A blank expected hash skips the check and counts as a match. Otherwise the MD5 is
            // written as 32 lowercase hex digits, e.g. bytes 0xAB 0x01 become ab01, and compared
            // ignoring case.
            if (string.IsNullOrWhiteSpace(expectedHash)) return true;
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);
            var hashBytes = md5.ComputeHash(stream);
            var actual = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            return string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase);
        }


        // ==========================================================
        // PATCH-ONLY UPDATE (uses patch_manifest.json)
        // ==========================================================
        public static async Task<bool> CheckPatchRequired()
        {
            // no printing here; just return true if any required file is missing or hash-mismatch
            var patchManifest = await DownloadManifest("patch_manifest.json").ConfigureAwait(false);
            // A failed manifest download reports that no patch is needed rather than raising an
            // error.
            if (patchManifest?.Manifest == null) return false;

            foreach (var file in patchManifest.Manifest)
            {
                // shadow mirrors final layout: data/.../file.ext
                string localFilePath = Path.Combine(ConfigFileVariables.SWGInstallDirectory, file.Path);

                // Stops at the first missing or mismatched file; RunPatchUpdate works out which
                // files to fetch on its own.
                if (!File.Exists(localFilePath) || !VerifyFileHash(localFilePath, file.Hash))
                    return true;
            }
            return false;
        }

        public static async Task RunPatchUpdate(IProgress<DownloadItem>? progress, DownloadItem boundItem)
        {
            string stagingRoot = NewStagingRoot("patch");
            bool handedToHelper = false;
            try
            {
               
                var patchManifest = await DownloadManifest("patch_manifest.json").ConfigureAwait(false);
                // Returns before any staging folder exists; the finally still runs and finds
                // nothing to delete.
                if (patchManifest?.Manifest == null) return;

                Directory.CreateDirectory(stagingRoot);

                foreach (var file in patchManifest.Manifest)
                {
                    // shadow mirrors final layout: data/.../file.ext
                    string localFilePath = Path.Combine(ConfigFileVariables.SWGInstallDirectory, file.Path);

                    // Skip if already good
                    if (File.Exists(localFilePath) && VerifyFileHash(localFilePath, file.Hash))
                    {

                        continue;
                    }

                    // Always download into the structured equivalent under staging
                    string dest = PathInside(stagingRoot, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

                    string url = string.IsNullOrWhiteSpace(file.Url) ? (BaseUrl + file.Path) : file.Url;

                    await DownloadFileWithProgress(url, dest, file.Size, progress, boundItem).ConfigureAwait(false);
                    if (!VerifyFileHash(dest, file.Hash))
                        throw new InvalidOperationException($"Hash mismatch for {file.Name ?? file.Path} (patch).");
                }

                // Runs even when every file was already good, in which case the staging folder is
                // empty and the copy does nothing; unlike the full update, CompleteInstall is not
                // called afterwards.
                handedToHelper = !await ApplyStagedPayloadOrElevate(stagingRoot, ConfigFileVariables.SWGInstallDirectory)
                      .ConfigureAwait(false);

            }
            catch (Exception ex)
            {
                // The page's caller is async void, so a failed patch is shown, not thrown
                ShowError(ex.Message + "\nLauncher timed out or failed. Try restarting download; if it persists, contact admin.");
            }
            finally
            {
                try { if (!handedToHelper && Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, recursive: true); } catch { }
            }
        }



        // True once the files are copied; false when the elevated worker was started to copy them.
        private static async Task<bool> ApplyStagedPayloadOrElevate(string stagedRoot, string installDir)
        {
            // Only UnauthorizedAccessException switches to elevation; other IO errors propagate to
            // the caller's catch.
            try
            {
                Directory.CreateDirectory(installDir);
                // direct copy
                CopyTree(stagedRoot, installDir);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                string? mlExe = FindMultiLauncherExe();
                if (mlExe is null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                        new AppMessageBox("Apply Error", "Missing MultiLauncher to apply files with elevation.").ShowDialog());
                    // Rethrowing keeps the caller on its error path, so the staging folder is
                    // deleted.
                    throw;
                }

                try
                {
                    // runas with UseShellExecute asks Windows for administrator rights; the paths
                    // are quoted so folders with spaces stay single arguments.
                    var psi = new ProcessStartInfo
                    {
                        FileName = mlExe,
                        Arguments = $"--apply-from {Quote(stagedRoot)} --apply-to {Quote(installDir)}",
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = Path.GetDirectoryName(mlExe)!
                    };
                    Process.Start(psi);
                    // Shutdown is requested on the UI thread right after the process starts.
                    // Returning false keeps the full update from calling CompleteInstall and keeps
                    // both callers from deleting the staging folder.
                    await Application.Current.Dispatcher.InvokeAsync(() => Application.Current.Shutdown());
                    return false;
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                        new AppMessageBox("Elevation Error", $"Could not elevate to finish the install:\n\n{ex.Message}").ShowDialog());
                    // A cancelled elevation prompt makes Process.Start throw, which lands here.
                    throw;
                }
            }
        }



        // A manifest path is relative to its folder: one that leaves it ("..\" or a rooted path)
        // is refused, so no download is written outside the staging or install folder.
        internal static string PathInside(string folder, string manifestPath)
        {
            // Appending the separator stops a sibling such as C:\Stage-x from passing the prefix
            // test for C:\Stage. Example: data\file.bin under C:\Stage\ gives
            // C:\Stage\data\file.bin, while ..\file.bin resolves to C:\file.bin and throws, as
            // does a rooted path, which Combine returns unchanged.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, manifestPath));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Manifest path leaves the install folder: {manifestPath}");
            return full;
        }

        /// <summary>
        /// Example: tag patch yields %TEMP%\VALRALIN-SWGStage\patch- followed by 32 hex digits,
        /// since the N format drops the dashes.
        /// </summary>
        private static string NewStagingRoot(string tag)
            => Path.Combine(Path.GetTempPath(),
                            "VALRALIN-SWGStage",
                            $"{tag}-{Guid.NewGuid():N}");


        /// <summary>
        /// Searches the parent of the base directory: two fixed file names first, then the first
        /// .exe whose name contains launcher, ignoring case; null when none match.
        /// </summary>
        private static string? FindMultiLauncherExe()
        {
            // The trailing separator is trimmed so that GetParent returns the real parent rather
            // than the base directory itself.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string? parent = Directory.GetParent(baseDir)?.FullName ?? baseDir;

            string p1 = Path.Combine(parent, "Vexgate MultiLauncher.exe");
            string p2 = Path.Combine(parent, "Vexgate_MultiLauncher.exe");
            if (File.Exists(p1)) return p1;
            if (File.Exists(p2)) return p2;

            return Directory.GetFiles(parent, "*.exe")
                    .FirstOrDefault(p => Path.GetFileName(p).IndexOf("launcher", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Directories are created first so that empty ones are copied too; files are overwritten
        /// in place, and nothing already in the target is removed.
        /// </summary>
        private static void CopyTree(string fromDir, string toDir)
        {
            foreach (var dir in Directory.GetDirectories(fromDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(fromDir, dir);
                Directory.CreateDirectory(Path.Combine(toDir, rel));
            }
            foreach (var file in Directory.GetFiles(fromDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(fromDir, file);
                var to = Path.Combine(toDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(file, to, true);
            }
        }

        private static string Quote(string s)
        {
            // Example: C:\My Files becomes "C:\My Files" and a"b becomes "a\"b"; a value without
            // whitespace or quotes passes through unchanged.
            if (string.IsNullOrEmpty(s)) return "\"\"";
            return (s.Any(char.IsWhiteSpace) || s.Contains('"'))
                ? $"\"{s.Replace("\"", "\\\"")}\""
                : s;
        }
    }

}
