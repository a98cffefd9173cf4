/*
 * Brings the WoW client in line with a remote file list by fetching each listed entry that is
 * absent from the install directory or fails its hash check, then checking it again. The full
 * manifest and the patch manifest share one loop, UpdateFromManifest, and differ only in which
 * file list is fetched. CheckPatchRequired runs the same per-file test without downloading, so a
 * caller can ask first and then call RunPatchUpdate. Progress flows by changing the caller's bound
 * item and reporting it through CloneProgress after each step.
 */
using DrataZa.data.config;
using System.IO;
using SWGManifestManager = DrataZa.data.swg.ManifestManager;

namespace DrataZa.data.wotlk
{
    /// <summary>
    /// Installs, verifies and patches the WoW client from manifest.json and patch_manifest.json at
    /// LauncherClientVariables.wowClientUrl. Files go straight into the WoW install directory. The
    /// download, hash and progress steps are the SWG ManifestManager's own.
    /// </summary>
    public static class ManifestManager
    {
        private static readonly string ManifestFile = "manifest.json";
        private static readonly string PatchManifestFile = "patch_manifest.json";

        // ==========================================================
        // FULL WoW UPDATE: every manifest file that is missing or fails its MD5
        // ==========================================================
        public static Task CheckAndUpdateFiles(IProgress<DownloadItem>? progress, DownloadItem boundItem)
            => UpdateFromManifest(ManifestFile, progress, boundItem);

        // ==========================================================
        // PATCH-ONLY UPDATE (uses patch_manifest.json)
        // ==========================================================
        public static async Task<bool> CheckPatchRequired(IProgress<DownloadItem>? progress)
        {
            // An unreachable patch manifest means no patch is required
            var patchManifest = await SWGManifestManager.DownloadManifest(PatchManifestFile, LauncherClientVariables.wowClientUrl).ConfigureAwait(false);
            // Any stops at the first entry that needs downloading, so a true answer may not have
            // hashed the remaining entries.
            return patchManifest?.Manifest != null && patchManifest.Manifest.Any(NeedsDownload);
        }

        public static Task RunPatchUpdate(IProgress<DownloadItem>? progress, DownloadItem boundItem)
            => UpdateFromManifest(PatchManifestFile, progress, boundItem);

        private static string LocalPath(ManifestFile file)
            => Path.Combine(ConfigFileVariables.WoWInstallDirectory, file.Path);

        /// <summary>
        /// The || short-circuits, so a missing file is never hashed, while an existing file is
        /// hashed in full on every check.
        /// </summary>
        private static bool NeedsDownload(ManifestFile file)
            => !File.Exists(LocalPath(file)) || !SWGManifestManager.VerifyFileHash(LocalPath(file), file.Hash);

        /// <summary>
        /// A failure is shown in a message box on the dispatcher, never thrown, because the page's
        /// callers are async void.
        /// </summary>
        private static async Task UpdateFromManifest(string manifestFile, IProgress<DownloadItem>? progress, DownloadItem boundItem)
        {
            try
            {
                boundItem.FileName = "Verifying file manifest...";
                progress?.Report(SWGManifestManager.CloneProgress(boundItem));

                string baseUrl = LauncherClientVariables.wowClientUrl;
                var manifest = await SWGManifestManager.DownloadManifest(manifestFile, baseUrl).ConfigureAwait(false);
                // An empty list is treated as a failure rather than as nothing to do, so no file
                // is touched.
                if (manifest?.Manifest == null || manifest.Manifest.Count == 0)
                {
                    SWGManifestManager.ShowError($"Failed to download or parse manifest.\nTry restarting download; if it persists, contact admin.\nManifest: {manifestFile}");
                    return;
                }

                foreach (var file in manifest.Manifest)
                {
                    if (!NeedsDownload(file))
                    {
                        boundItem.FileName = $"Checking: {file.Name}";
                        boundItem.FileSize = file.Size;
                        // Zeroing BytesRemaining lets a file that already passed show as complete
                        // in the bound progress.
                        boundItem.BytesRemaining = 0;
                        progress?.Report(SWGManifestManager.CloneProgress(boundItem));
                        continue;
                    }

                    string localPath = SWGManifestManager.PathInside(ConfigFileVariables.WoWInstallDirectory, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                    // The base URL and the path are joined by plain concatenation, so the base
                    // needs its trailing slash: "Data/a.mpq" after a base ending in "/" gives
                    // ".../Data/a.mpq".
                    string url = string.IsNullOrWhiteSpace(file.Url) ? (baseUrl + file.Path) : file.Url;

                    await SWGManifestManager.DownloadFileWithProgress(url, localPath, file.Size, progress, boundItem)
                        .ConfigureAwait(false);

                    // The throw ends the loop, so later entries are skipped while files already
                    // written stay on disk, and the catch below turns it into a message box.
                    if (!SWGManifestManager.VerifyFileHash(localPath, file.Hash))
                        throw new InvalidOperationException($"Hash mismatch for {file.Name ?? file.Path}. Download may be corrupted.");
                }
            }
            catch (Exception ex)
            {
                // Nothing is rethrown, so callers get a completed task either way and cannot tell
                // success from failure by the returned Task.
                SWGManifestManager.ShowError(ex.Message + "\nLauncher timed out or failed. Try restarting download; if it persists, contact admin.");
            }
        }
    }
}
