/*
 * Holds the launcher's shared settings and checks a remote JSON version list for a newer
 * launch-pad build, installing it when found. CheckForUpdate fetches the list and compares its
 * last Launcher entry with the stored launchPadVersion. If that entry is newer, it calls
 * DownloadAndApplyUpdate, which saves the zip to the temp folder, extracts a copy into an update
 * folder beside the program and passes that folder to ApplyUpdate. ApplyUpdate copies each
 * extracted file into an ancestor of the base directory, keeping relative paths, and then removes
 * the update folder.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Xml.Serialization;
using DrataZa.appdata;

namespace DrataZa.data.config
{
    public static class LauncherClientVariables
    {
        public static String discord = "https://discord.gg/INVITE_CODE";
        public static String website = "https://vexgate.example";
        public static String wowStatusUrl = "http://wowstatus.vexgate.example/status.php";
        public static String wowClientUrl = "http://wowclient.vexgate.example/Wrath-of-Vexgate/";
        public static String swgStatusAddress = "swgstatus.vexgate.example";
        public static int swgStatusPort = 44455;

    }
    /// <summary>
    /// Mutable global settings shared with ManifestManager, which sets SWGInstalled before saving;
    /// both install folders sit directly under the program's base directory.
    /// </summary>
    public static class ConfigFileVariables
    {
        public static string launcherVersion = "0.1.2";
        /// <summary>
        /// Parsed with new Version in CheckForUpdate, so it must stay a dotted numeric string such
        /// as 0.0.4; anything else throws there and ends in the error box.
        /// </summary>
        public static string launchPadVersion = "0.0.4";
        public static string WoWInstallDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wrath-of-Vexgate");
        public static bool WoWInstalled = false;

        public static string SWGInstallDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SWG-AncientEmpire");
        public static bool SWGInstalled = false;
    }

    public class UpdateEntry
    {
        public string? Version { get; set; }
        public string? UpdateUrl { get; set; }
    }

    /// <summary>
    /// Shape of the remote version JSON as read by Newtonsoft; only the Launcher list is read here,
    /// and its last entry is taken as the newest.
    /// </summary>
    public class UpdateFile
    {
        public List<UpdateEntry>? LaunchPad { get; set; }
        public List<UpdateEntry>? Updater { get; set; }
        public List<UpdateEntry>? Launcher { get; set; }
    }
    public static class LauncherUpdater
    {
        private static readonly string VersionFileUrl = "http://launcher.vexgate.example/VALRALIN-Version.json";


        public static async Task<UpdateEntry?> CheckForUpdate()
        {
            using var client = new HttpClient();

            try
            {
                string json = await client.GetStringAsync(VersionFileUrl);
                var updateFile = Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateFile>(json);

                var updates = updateFile?.Launcher;
                if (updates == null || updates.Count == 0)
                    return null;

                var latest = updates.Last(); // most recent entry is last
                // LoadConfig runs before the compare, so the compare uses whatever
                // launchPadVersion it leaves in place.
                ConfigManager.LoadConfig();
                var currentVersion = new Version(ConfigFileVariables.launchPadVersion);
                var latestVersion = new Version(latest.Version);

                // Example: stored 0.0.4 and latest 0.0.5 gives 0.0.5 > 0.0.4, so the update runs;
                // an equal or older entry falls through to return null.
                if (latestVersion > currentVersion)
                {
                    bool success = await DownloadAndApplyUpdate(latest.UpdateUrl);
                    
                    if (success)
                    {
                        // The new version is recorded and saved only after the files were applied,
                        // so a failed download leaves the stored version unchanged.
                        ConfigFileVariables.launchPadVersion = latest.Version;
                        ConfigManager.SaveConfig();
                        return latest;
                    }
                    else
                    {
                        // The retry offered here re-verifies the current game page's files rather
                        // than repeating the launcher download.
                        AppMessageBox msgBox = new AppMessageBox("Update Failed", "The update failed to apply. Would you like to retry?", delegate ()
                        {
                            if (PageHandler.CurrentPage == PageHandler.WotLKPageREF)
                            {
                                PageHandler.WotLKPageREF.VerifyFiles();
                            }

                            else if (PageHandler.CurrentPage == PageHandler.SWGPageREF)
                            {
                                PageHandler.SWGPageREF.VerifyFiles();
                            }
                        });
                        msgBox.ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, JSON and version-parse failures all end here, and the method then
                // returns null.
                AppMessageBox msgBox = new AppMessageBox("Error", "Failed to check for updates: " + ex.Message);
                msgBox.ShowDialog();
            }

            return null;
        }


        /// <summary>
        /// Walks up levelsUp parents, e.g. C:\A\B\C with 2 gives C:\A; zero returns startPath
        /// unchanged, and stepping past the root throws. A trailing separator costs one step, since
        /// the parent of C:\A\B\ is C:\A\B.
        /// </summary>
        public static string GetAncestorDirectory(string startPath, int levelsUp)
        {
            string current = startPath;

            for (int i = 0; i < levelsUp; i++)
            {
                string?parent = Directory.GetParent(current)?.FullName;
                if (parent == null)
                {
                    throw new InvalidOperationException("Cannot move up beyond root directory.");
                }
                current = parent;
            }
            return current;
        }


        /// <summary>
        /// Runs the download, copy, extract and apply sequence up to maxRetries (2) times, pausing
        /// 1.5 seconds after a failure. Any exception, from the HTTP call through ApplyUpdate,
        /// counts as a failed attempt, and true is returned as soon as one attempt completes.
        /// </summary>
        public static async Task<bool> DownloadAndApplyUpdate(string updateUrl)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string extractPath = Path.Combine(baseDir, "update");
            string tempZipPath = Path.Combine(Path.GetTempPath(), "Launcher_Update.zip");
            string zipCopy = Path.Combine(Path.GetTempPath(), "launcher_update_copy.zip");

            int maxRetries = 2;
            int attempt = 1;

            while (attempt <= maxRetries)
            {
                try
                {
                    Debug.WriteLine($"Attempt {attempt}: Downloading update from {updateUrl}");

                    using var handler = new HttpClientHandler { AllowAutoRedirect = true };
                    using var client = new HttpClient(handler);

                    using var stream = await client.GetStreamAsync(updateUrl);
                    // The using block closes the zip before File.Copy reads it.
                    using (var file = new FileStream(tempZipPath, FileMode.Create))
                        await stream.CopyToAsync(file);

                    // copy and verify
                    File.Copy(tempZipPath, zipCopy, true);

                    // A leftover folder from an earlier run is removed because ExtractToDirectory
                    // throws when a file it would write already exists.
                    if (Directory.Exists(extractPath))
                        Directory.Delete(extractPath, true);

                    ZipFile.ExtractToDirectory(zipCopy, extractPath);

                    await ApplyUpdate(extractPath);
                    return true;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Update attempt {attempt} failed: {ex.Message}");
                    await Task.Delay(1500); // wait a bit before trying again
                }

                attempt++;
            }

            return false; // All attempts failed
        }

        /// <summary>
        /// Same download, copy, extract and apply steps as DownloadAndApplyUpdate, but it shows a
        /// message box first, makes a single attempt and has no catch, so failures reach the
        /// caller.
        /// </summary>
        public static async Task DownloadUpdate(string updateUrl)
        {
            System.Windows.MessageBox.Show("Downloading Update: " + updateUrl);

            string tempPath = Path.Combine(Path.GetTempPath(), "Launcher_Update.zip");
            await Task.Delay(1000);

         
            using var handler = new HttpClientHandler { AllowAutoRedirect = true };
            using var client = new HttpClient(handler);
            using var stream = await client.GetStreamAsync(updateUrl);
            using (var file = new FileStream(tempPath, FileMode.Create))
                await stream.CopyToAsync(file);

            string zipCopy = Path.Combine(Path.GetTempPath(), "launcher_update_copy.zip");
            File.Copy(tempPath, zipCopy, true);

            string extractPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update");
            if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);

            ZipFile.ExtractToDirectory(zipCopy, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update"));

            await ApplyUpdate(extractPath);
        }




        /// <summary>
        /// Files are overwritten by relative path and nothing is deleted from the target, so a file
        /// left out of a newer package stays in place.
        /// </summary>
        public static async Task ApplyUpdate(string updateDir)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends in a separator, so the first step only drops it and the result is
            // the base directory's parent.
            string launchPadDir = GetAncestorDirectory(baseDir, 2);

            Debug.WriteLine("Applying update from: " + updateDir);
            await Task.Delay(1000);
            // A missing folder just returns, so DownloadAndApplyUpdate still reports success.
            if (!Directory.Exists(updateDir))
            {
                Debug.WriteLine("Update directory not found.");
                return;
            }

            foreach (var file in Directory.GetFiles(updateDir, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(updateDir, file);
                string targetPath = Path.Combine(launchPadDir, relativePath);

                string? targetDir = Path.GetDirectoryName(targetPath);
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);

                File.Copy(file, targetPath, true);
                Debug.WriteLine("Updated: " + relativePath);
            }

            Debug.WriteLine("Update applied successfully.");

            // A cleanup failure is only logged, because the copied files are already in place.
            try
            {
                Directory.Delete(updateDir, true);
                Debug.WriteLine("Update directory cleaned up.");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Cleanup failed: " + ex.Message);
            }
        }
    }
}
