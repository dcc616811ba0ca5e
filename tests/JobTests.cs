/*
 * Runs the install, update, retry and uninstall jobs end to end against a fresh TestFeed and a
 * fresh temporary install root for each test. These tests use the real current-user registry keys
 * and the desktop and Programs shortcut paths. Dispose removes all of them along with the folders
 * and the feed. Each job runs Installer.Run synchronously, with no window involved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BraroNix.WebSetup.Tests
{
    /// <summary>The install, update, retry and uninstall jobs against the stand-in feed.</summary>
    public class JobTests : IDisposable
    {
        readonly TestFeed feed = new TestFeed();
        /// <summary>
        /// A new GUID for each test instance keeps installs from colliding.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
        readonly string dir;

        static readonly string[] Shortcuts =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BraroNix.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BraroNix", "BraroNix.lnk"),
        };

        public JobTests()
        {
            Directory.CreateDirectory(root);
            // Not created here, so Run has to create it; the name with a space also covers paths
            // that need quoting.
            dir = Path.Combine(root, "BraroNix Game");
        }

        public void Dispose()
        {
            // With false, a key that was never written does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(Installer.RegClient, false);
            Registry.CurrentUser.DeleteSubKeyTree(Installer.RegUninstall, false);
            foreach (var lnk in Shortcuts) File.Delete(lnk);
            var group = Path.GetDirectoryName(Shortcuts[1]);
            // A non-recursive delete only removes the program group once its shortcut is gone.
            if (Directory.Exists(group)) Directory.Delete(group);
            Directory.Delete(root, true);
            feed.Dispose();
        }

        Installer Install()
        {
            var installer = new Installer { FeedUrl = feed.Url, InstallDir = dir };
            installer.Run();
            return installer;
        }

        static object Value(string key, string name)
        {
            // Gives null when the key is absent, so assertions can test for removal.
            using (var k = Registry.CurrentUser.OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }

        [Fact]
        public void InstallPutsTheFilesInPlaceAndRegistersThem()
        {
            Install();

            foreach (var file in new[] { "BraroNix.exe", "BraroNix_Data/level0" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(feed.Folder, file)), File.ReadAllBytes(Path.Combine(dir, file)));
            Assert.Equal(dir, Value(Installer.RegClient, "InstallDir"));
            Assert.Equal("1.0.0", Value(Installer.RegClient, "Version"));
            var items = (string[])Value(Installer.RegClient, "Items");
            // Sorted because the order of the registry list is not relied on.
            Array.Sort(items, StringComparer.Ordinal);
            Assert.Equal(new[] { "BraroNix.exe", "BraroNix_Data" }, items);
            var uninstaller = Path.Combine(dir, Installer.Uninstaller);
            Assert.True(File.Exists(uninstaller));
            Assert.Equal("\"" + uninstaller + "\"", Value(Installer.RegUninstall, "UninstallString"));
            foreach (var lnk in Shortcuts)
                Assert.Equal(Path.Combine(dir, Installer.Launcher), Shortcut.TargetOf(lnk));
        }

        [Fact]
        public void UpdateFetchesOnlyTheChangedFile()
        {
            Install();
            File.WriteAllText(Path.Combine(feed.Folder, "BraroNix.exe"), "game 1.0.1");
            feed.Publish("1.0.1");

            // The assertion below checks that DefaultDir gives back the folder registered by the
            // first install.
            var update = new Installer { FeedUrl = feed.Url, InstallDir = Installer.DefaultDir() };
            update.Run();

            Assert.Equal(dir, update.InstallDir);
            Assert.Equal("game 1.0.1", File.ReadAllText(Path.Combine(dir, "BraroNix.exe")));
            Assert.Equal("1.0.1", Value(Installer.RegClient, "Version"));
            // The feed document and one small chunk, not the 5 MB file again.
            Assert.InRange(update.NetBytes, 1, 64 * 1024);
        }

        [Fact]
        public void RetryKeepsTheStagedChunksAndCancelStopsTheWork()
        {
            // A file where the install folder should be fails the run after the download.
            File.WriteAllText(dir, "in the way");
            var installer = new Installer { FeedUrl = feed.Url, InstallDir = dir };
            Assert.ThrowsAny<IOException>(() => installer.Run());
            var fetched = installer.NetBytes;
            // More than 5,000,000 bytes counted shows the chunks were downloaded before the folder
            // step failed.
            Assert.True(fetched > 5000000);

            installer.Cancel = true;
            // A run started with Cancel already set is refused before doing any work.
            Assert.Throws<OperationCanceledException>(() => installer.Run());
            installer.Cancel = false;

            File.Delete(dir);
            installer.Run();
            // An unchanged NetBytes shows the third run reused the staged chunks instead of
            // downloading them again.
            Assert.Equal(fetched, installer.NetBytes);
            Assert.Equal("game 1.0.0", File.ReadAllText(Path.Combine(dir, "BraroNix.exe")));
            // A successful run removes its stage folder.
            Assert.False(Directory.Exists(Installer.StageFor(dir)));
        }

        [Fact]
        public void UninstallerRemovesTheGameAndLeavesOtherFiles()
        {
            Install();
            File.WriteAllText(Path.Combine(dir, "saves.dat"), "mine");
            // Here the install copied the test host as the uninstaller; the built setup takes its place.
            var uninstaller = Path.Combine(dir, Installer.Uninstaller);
            // Overwriting is needed because the install already placed a file under that name.
            File.Copy(typeof(Installer).Assembly.Location, uninstaller, true);

            // UseShellExecute must be false for the environment variables below to take effect.
            var start = new ProcessStartInfo(uninstaller, "/S") { UseShellExecute = false };
            // Four levels up from the test output, the stubs folder is put first on PATH for the
            // child process.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            start.EnvironmentVariables["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // A snapshot of earlier copies, so only this run's temp copies are checked.
            var before = Directory.GetFiles(Path.GetTempPath(), "BraroNix-Uninstall-*");
            using (var p = Process.Start(start))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            // The uninstaller hands the work to its copy in the temp folder, which deletes itself when done.
            var copies = Directory.GetFiles(Path.GetTempPath(), "BraroNix-Uninstall-*").Except(before).ToArray();
            Assert.NotEmpty(copies);
            // Waits up to 300 × 100 ms, which is 30 seconds, for the temp copies to delete
            // themselves.
            for (var i = 0; i < 300 && copies.Any(File.Exists); i++) Thread.Sleep(100);

            Assert.DoesNotContain(copies, File.Exists);
            Assert.False(File.Exists(uninstaller));
            Assert.False(File.Exists(Path.Combine(dir, "BraroNix.exe")));
            Assert.False(Directory.Exists(Path.Combine(dir, "BraroNix_Data")));
            // Files that are not among the registered items survive the uninstall.
            Assert.True(File.Exists(Path.Combine(dir, "saves.dat")));
            foreach (var lnk in Shortcuts) Assert.False(File.Exists(lnk), lnk);
            Assert.Null(Value(Installer.RegClient, "InstallDir"));
            Assert.Null(Value(Installer.RegUninstall, "UninstallString"));
        }

        [Fact]
        public void InsideDoesNotTakeASiblingFolder()
        {
            Assert.True(Native.Inside(Path.Combine(dir, Installer.Launcher), dir));
            // dir + "2" starts with the same characters as dir, so Inside must compare whole
            // folder names.
            Assert.False(Native.Inside(Path.Combine(dir + "2", Installer.Launcher), dir));
        }
    }
}
