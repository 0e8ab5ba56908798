/*
 * Checks that plugin files leaving PluginConfig.PluginsDir are moved into
 * PluginConfig.RecycleBinDir rather than deleted. Each moved item gets a name suffix of an
 * underscore, eight digits, an underscore and six digits. Each test writes files into the fresh
 * profile that ProfileFixture gives it, runs one PluginConfig operation, then lists the bin
 * through BinEntries. Because every profile starts empty, no test depends on another.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeRex;
using Xunit;

namespace MeldeRex.Tests
{
    /// <summary>Start-up's pending clean-up, the hub's delete, adding a plugin and the help window's clearing.</summary>
    public class CleanupTests : ProfileFixture
    {
        /// <summary>
        /// Creates PluginsDir/id as needed and writes the file there, returning its full path.
        /// </summary>
        private static string PluginFile(string id, string name)
        {
            var path = Path.Combine(PluginConfig.PluginsDir, id, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, name);
            return path;
        }

        private static string[] BinEntries() =>
            Directory.GetFileSystemEntries(PluginConfig.RecycleBinDir).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Fact]
        public void DeletedPluginFolderLandsInBinAsOneFolder()
        {
            PluginFile("abc", "X.dll");
            PluginFile("abc", "Dep.dll");
            // The bin folder does not exist before the first move, so the move itself has to
            // create it.
            Assert.False(Directory.Exists(PluginConfig.RecycleBinDir));

            PluginConfig.MovePluginToRecycleBin("abc");

            var folder = Assert.Single(BinEntries());
            // The whole plugin folder moves as a single bin entry named after the id plus the
            // digit suffix, with both DLLs inside it.
            Assert.Matches(@"^abc_\d{8}_\d{6}$", folder);
            Assert.Equal(new[] { "Dep.dll", "X.dll" },
                Directory.GetFiles(Path.Combine(PluginConfig.RecycleBinDir, folder)).Select(Path.GetFileName).OrderBy(n => n));
            Assert.False(Directory.Exists(Path.Combine(PluginConfig.PluginsDir, "abc")));
            // A direct move to the bin queues nothing in PendingCleanup.
            Assert.Empty(PluginConfig.Load().PendingCleanup);

            // Clearing removes the bin folder itself, not only its contents.
            PluginConfig.ClearRecycleBin();
            Assert.False(Directory.Exists(PluginConfig.RecycleBinDir));
        }

        [Fact]
        public void PendingFilesAndFoldersGoToBinAndLeaveTheList()
        {
            PluginFile("old", "Y.dll");
            var oldDir = Path.Combine(PluginConfig.PluginsDir, "old");
            var stale = PluginFile("cur", "Stale.dll");
            var gone = Path.Combine(PluginConfig.PluginsDir, "gone");
            PluginConfig.AddPendingCleanup(oldDir);
            PluginConfig.AddPendingCleanup(stale);
            PluginConfig.AddPendingCleanup(gone);
            // The path gone never exists and is queued twice, and the count of three shows the
            // duplicate is not stored again.
            PluginConfig.AddPendingCleanup(gone);
            Assert.Equal(3, PluginConfig.Load().PendingCleanup.Count);

            PluginConfig.ProcessPendingCleanup();

            Assert.Empty(PluginConfig.Load().PendingCleanup);
            var bin = BinEntries();
            // The missing path leaves the list without producing a bin entry, so only the folder
            // and the file arrive.
            Assert.Equal(2, bin.Length);
            // A queued file becomes its own bin entry, Stale.dll plus the suffix, while a queued
            // folder keeps its files inside it.
            Assert.Single(bin, n => Regex.IsMatch(n, @"^Stale\.dll_\d{8}_\d{6}$"));
            var folder = Assert.Single(bin, n => Regex.IsMatch(n, @"^old_\d{8}_\d{6}$"));
            Assert.True(File.Exists(Path.Combine(PluginConfig.RecycleBinDir, folder, "Y.dll")));
            Assert.False(File.Exists(stale));
        }

        [Fact]
        public void CopyToWorkingDirBinsTheOlderDllAndCopiesTheNewOne()
        {
            var older = PluginFile("p1", "Wall_v1.dll");
            var source = Path.Combine(Profile, "新版", "Wall_v2.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            File.WriteAllText(source, "v2");

            // Copying into plugin p1 bins the DLL already there, even though Wall_v1.dll and
            // Wall_v2.dll have different names.
            var copy = PluginConfig.CopyToWorkingDir(source, "p1");

            Assert.Equal(Path.Combine(PluginConfig.PluginsDir, "p1", "Wall_v2.dll"), copy);
            Assert.Equal("v2", File.ReadAllText(copy));
            Assert.False(File.Exists(older));
            Assert.Matches(@"^Wall_v1\.dll_\d{8}_\d{6}$", Assert.Single(BinEntries()));
            // The source is copied, not moved, so it stays where it was.
            Assert.True(File.Exists(source));
        }
    }
}
