/*
 * Tests ManifestManager's full install check, its refusal to write outside the install folder, and
 * its patch flow. A TestServer stands in for the client host. Each test instance gets a fresh
 * server and a unique temporary install directory with a Data subfolder, and points the static
 * client URL and install directory at them. Dispose stops the server and deletes the directory.
 * Serve publishes files together with a manifest that lists them, and Reports records every
 * progress report.
 */
using DrataZa.data.config;
using DrataZa.data.wotlk;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace DrataZa.Tests
{
    public class WoWManifestManagerTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no dashes, so every instance gets its own
        /// folder.
        /// </summary>
        private readonly string installDir = Path.Combine(Path.GetTempPath(), "wow-test-" + Guid.NewGuid().ToString("N"));

        public WoWManifestManagerTests()
        {
            // The trailing slash matters, because manifest paths are appended to this prefix and
            // served under "Wrath-of-Vexgate/".
            LauncherClientVariables.wowClientUrl = server.Url + "Wrath-of-Vexgate/";
            ConfigFileVariables.WoWInstallDirectory = installDir;
            Directory.CreateDirectory(Path.Combine(installDir, "Data"));
        }

        public void Dispose()
        {
            server.Dispose();
            // The recursive delete also removes whatever the manager downloaded.
            Directory.Delete(installDir, true);
        }

        /// <summary>Serves each file and a manifest listing them with their MD5.</summary>
        private void Serve(string manifestName, params (string path, string content)[] files)
        {
            var manifest = new List<object>();
            foreach (var (path, content) in files)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                server.Files["Wrath-of-Vexgate/" + path] = bytes;
                // Each entry records the relative path, its file name, the lowercase hex MD5 and
                // the byte count. For example, "good data" gives a Size of 9.
                manifest.Add(new { Name = Path.GetFileName(path), Path = path, Hash = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant(), Size = bytes.Length });
            }
            // The entries are wrapped as {"Manifest":[...]} under the given manifest name, next to
            // the files.
            server.Files["Wrath-of-Vexgate/" + manifestName] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Manifest = manifest }));
        }

        /// <summary>
        /// Keeps every reported item in order, so a test can look at intermediate file names and
        /// the final percentage.
        /// </summary>
        private sealed class Reports : IProgress<DownloadItem>
        {
            public readonly List<DownloadItem> Items = new List<DownloadItem>();
            public void Report(DownloadItem value) => Items.Add(value);
        }

        [Fact]
        public async Task FullCheckRepairsMissingAndCorruptFilesOnly()
        {
            // This sets up three cases. good.MPQ matches on disk, corrupt.MPQ has the wrong
            // content, and Wow.exe is missing.
            Serve("manifest.json", ("Data/good.MPQ", "good data"), ("Data/corrupt.MPQ", "right data"), ("Wow.exe", "client"));
            File.WriteAllText(Path.Combine(installDir, "Data/good.MPQ"), "good data");
            File.WriteAllText(Path.Combine(installDir, "Data/corrupt.MPQ"), "wrong data");
            var boundItem = new DownloadItem();
            var progress = new Reports();

            await ManifestManager.CheckAndUpdateFiles(progress, boundItem);

            Assert.Equal("right data", File.ReadAllText(Path.Combine(installDir, "Data/corrupt.MPQ")));
            Assert.Equal("client", File.ReadAllText(Path.Combine(installDir, "Wow.exe")));
            // The request log shows that a file whose hash already matches is never downloaded.
            Assert.DoesNotContain("Wrath-of-Vexgate/Data/good.MPQ", server.Requests);
            // Even a file that is skipped is reported with the "Checking: " prefix.
            Assert.Contains(progress.Items, item => item.FileName == "Checking: good.MPQ");
            // Both the progress stream and the bound item must end at 100.
            Assert.Equal(100, progress.Items.Last().ProgressPercentage);
            Assert.Equal(100, boundItem.ProgressPercentage);
        }

        [Fact]
        public async Task ManifestPathLeavingTheInstallFolderIsNotWritten()
        {
            // This path is a sibling of the install directory, outside it.
            string outside = installDir + "-outside.txt";
            server.Files["outside.txt"] = Encoding.UTF8.GetBytes("outside");
            // The "../" path resolves into the install directory's parent, and the entry carries
            // its own Url so the content would be downloadable.
            var entry = new { Name = "outside.txt", Path = "../" + Path.GetFileName(outside), Url = server.Url + "outside.txt" };
            server.Files["Wrath-of-Vexgate/manifest.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Manifest = new[] { entry } }));
            try
            {
                // The refusal ends in the launcher's error box, which needs WPF and so throws here.
                await Record.ExceptionAsync(() => ManifestManager.CheckAndUpdateFiles(null, new DownloadItem()));
                // The file must not exist whether or not the call threw.
                Assert.False(File.Exists(outside));
            }
            finally
            {
                // Cleans up in case the file was written anyway.
                File.Delete(outside);
            }
        }

        [Fact]
        public async Task PatchIsFlaggedFetchedAndThenCleared()
        {
            // No patch manifest on the server: nothing to patch.
            Assert.False(await ManifestManager.CheckPatchRequired(null));

            Serve("patch_manifest.json", ("Data/patch-4.MPQ", "patch four"));
            // Once a patch manifest is served, the check reports that a patch is needed.
            Assert.True(await ManifestManager.CheckPatchRequired(null));

            // Downloads the patch files that the patch manifest lists.
            await ManifestManager.RunPatchUpdate(null, new DownloadItem());

            Assert.Equal("patch four", File.ReadAllText(Path.Combine(installDir, "Data/patch-4.MPQ")));
            // With the patch file on disk holding the served content, the check no longer reports
            // a patch.
            Assert.False(await ManifestManager.CheckPatchRequired(null));
        }
    }
}
