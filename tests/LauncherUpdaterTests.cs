/*
 * Checks that LauncherUpdater downloads a zip from the local TestServer and extracts it two
 * directories above the base directory, and that GetAncestorDirectory refuses to climb past a
 * drive or filesystem root.
 */
using DrataZa.data.config;
using System.IO.Compression;

namespace DrataZa.Tests
{
    public class LauncherUpdaterTests
    {
        [Fact]
        public async Task DownloadedUpdateIsAppliedTwoFoldersUp()
        {
            var zip = new MemoryStream();
            // Disposing the archive writes the zip's central directory, so the bytes are read only
            // after this block. leaveOpen stops the MemoryStream from closing with it.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("launcher-test-update.txt").Open()))
                writer.Write("new launcher");
            using var server = new TestServer();
            server.Files["update.zip"] = zip.ToArray();

            // The extracted entry is expected two levels above the base directory.
            string target = Path.Combine(LauncherUpdater.GetAncestorDirectory(AppDomain.CurrentDomain.BaseDirectory, 2), "launcher-test-update.txt");
            try
            {
                Assert.True(await LauncherUpdater.DownloadAndApplyUpdate(server.Url + "update.zip"));
                Assert.Equal("new launcher", File.ReadAllText(target));
            }
            finally
            {
                // Runs even when the assertions fail, so no update file is left outside the test
                // folder.
                File.Delete(target);
            }
        }

        [Fact]
        public void AncestorBeyondTheRootThrows()
        {
            string root = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory)!;
            // A root has no parent, so asking for even one level up must throw.
            Assert.Throws<InvalidOperationException>(() => LauncherUpdater.GetAncestorDirectory(root, 1));
        }
    }
}
