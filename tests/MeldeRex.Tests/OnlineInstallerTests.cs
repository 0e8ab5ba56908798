/*
 * Checks OnlineInstaller.UpdateExistingPlugin against the local CatalogServer, using a catalog
 * entry whose download is the built SamplePlugin. The constructor serves that download and builds
 * an in-memory config with one plugin and one tab. InstallCurrent then writes the old DLL and
 * saves the config, so each test starts with a file on disk that matches _config. A null result
 * means success and a text result is the error message. The tests check both the in-memory
 * PluginInfo and the reloaded config.
 */
using System.IO;
using System.Linq;
using MeldeRex;
using Xunit;

namespace MeldeRex.Tests
{
    /// <summary>
    /// Updating an installed plugin from the catalog. InstallOnlinePlugin always picks an icon
    /// through IconPool, which holds WPF types, so it cannot run here.
    /// </summary>
    public class OnlineInstallerTests : ProfileFixture
    {
        /// <summary>
        /// The catalog version 2.5.0 is what the plugin's Version should become, and the file
        /// served at Dll is the built SamplePlugin.
        /// </summary>
        private readonly CatalogPlugin _online = new() { Name = "Sample", Version = "2.5.0", Dll = CatalogServer.Site + "plugins/Sample.dll" };
        private readonly PluginConfigData _config = new();
        private readonly PluginInfo _plugin;

        public OnlineInstallerTests()
        {
            CatalogServer.Set("/plugins/Sample.dll", File.ReadAllBytes(TestFiles.SamplePlugin));
            // Version 2.4.0 and ClassName Old.Cmd both differ from what the update will set, so
            // each change can be seen afterwards.
            _plugin = new PluginInfo { Name = "Sample", Alias = "样例", ClassName = "Old.Cmd", Version = "2.4.0", IconKey = IconPool.DefaultIconKey };
            _config.Plugins.Add(_plugin);
            _config.Tabs.Add(new TabConfig { Name = "MeldeRex" });
        }

        /// <summary>Puts the plugin's current DLL (content that differs from the download) in PluginsDir/dir.</summary>
        private void InstallCurrent(string dir)
        {
            _plugin.DllPath = Path.Combine(PluginConfig.PluginsDir, dir, "SamplePlugin.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(_plugin.DllPath));
            // This text differs from the download, so the current file cannot be taken for the
            // same DLL.
            File.WriteAllText(_plugin.DllPath, "旧版本");
            // The temp plugin entry mirrors the installed DLL, so the update has to rewrite it as
            // well.
            _config.TempPlugins.Add(new TempPluginEntry { Dll = _plugin.DllPath, Class = "Old.Cmd", Name = "样例" });
            PluginConfig.Save(_config);
        }

        [Fact]
        public void NewVersionLandsInNewFolderAndOldFolderIsQueuedForCleanup()
        {
            InstallCurrent("old");
            var oldDir = Path.GetDirectoryName(_plugin.DllPath);

            // The new DLL goes into a new folder directly under PluginsDir instead of overwriting
            // the old file; the old folder is only queued in PendingCleanup.
            Assert.Null(OnlineInstaller.UpdateExistingPlugin(_config, _plugin, _online));

            var newDir = Path.GetDirectoryName(_plugin.DllPath);
            Assert.NotEqual(oldDir, newDir);
            Assert.Equal(PluginConfig.PluginsDir, Path.GetDirectoryName(newDir));
            Assert.Equal(File.ReadAllBytes(TestFiles.SamplePlugin), File.ReadAllBytes(_plugin.DllPath));
            // ClassName comes from scanning the download, Version from the catalog entry, and
            // OriginalDllPath is set to the new path.
            Assert.Equal(("SamplePlugin.WallCommand", "2.5.0", _plugin.DllPath), (_plugin.ClassName, _plugin.Version, _plugin.OriginalDllPath));

            var saved = PluginConfig.Load();
            var entry = Assert.Single(saved.TempPlugins);
            Assert.Equal((_plugin.DllPath, "SamplePlugin.WallCommand", "样例"), (entry.Dll, entry.Class, entry.Name));
            // Besides the TempPlugins list, the single TempPluginDll and TempPluginClass values
            // also point at the new DLL.
            Assert.Equal((_plugin.DllPath, "SamplePlugin.WallCommand"), (saved.TempPluginDll, saved.TempPluginClass));
            Assert.Equal(_plugin.DllPath, PluginConfig.FindPlugin(saved, _plugin.Id).DllPath);
            Assert.Equal(new[] { oldDir }, saved.PendingCleanup);

            // A batch (UpdateWindow.OnApply) updates the next plugin with the same config: both old folders stay queued.
            var oldDir2 = Path.Combine(PluginConfig.PluginsDir, "old2");
            var second = new PluginInfo { Name = "Second", IconKey = IconPool.DefaultIconKey, DllPath = Path.Combine(oldDir2, "Second.dll") };
            Directory.CreateDirectory(oldDir2);
            File.WriteAllText(second.DllPath, "旧版本");
            _config.Plugins.Add(second);
            // The extra zero byte makes this download differ from the file the first update
            // placed, so it is not matched to that file.
            CatalogServer.Set("/plugins/Second.dll", File.ReadAllBytes(TestFiles.SamplePlugin).Concat(new byte[] { 0 }).ToArray());
            var online2 = new CatalogPlugin { Name = "Second", Version = "1.1.0", Dll = CatalogServer.Site + "plugins/Second.dll" };

            Assert.Null(OnlineInstaller.UpdateExistingPlugin(_config, second, online2));

            // The second save keeps the first queued folder, so the list holds both, in update
            // order.
            Assert.Equal(new[] { oldDir, oldDir2 }, PluginConfig.Load().PendingCleanup);
        }

        [Fact]
        public void IdenticalDownloadReusesFileInPluginsDir()
        {
            // A byte-identical copy of the download already sits in another folder of PluginsDir.
            var other = Path.Combine(PluginConfig.PluginsDir, "other", "SamplePlugin.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(other));
            File.Copy(TestFiles.SamplePlugin, other);
            InstallCurrent("cur");

            Assert.Null(OnlineInstaller.UpdateExistingPlugin(_config, _plugin, _online));

            // The plugin is pointed at that existing file and no third folder is made, so only
            // other and cur remain.
            Assert.Equal(other, _plugin.DllPath);
            Assert.Equal(2, Directory.GetDirectories(PluginConfig.PluginsDir).Length);
            Assert.Equal(other, Assert.Single(PluginConfig.Load().TempPlugins).Dll);
        }

        [Fact]
        public void DownloadThatIsNoPeFileChangesNothing()
        {
            InstallCurrent("old");
            var before = File.ReadAllText(PluginConfig.ConfigPath);
            var current = _plugin.DllPath;
            // The download now returns an HTML page with status 200.
            CatalogServer.Set("/plugins/Sample.dll", "<!DOCTYPE html><html><body>插件库维护中，请稍后再试。</body></html>");

            Assert.Equal("下载失败或文件校验不通过。", OnlineInstaller.UpdateExistingPlugin(_config, _plugin, _online));

            // The rejected download leaves the saved config text, the plugin's path and class, and
            // the single folder in PluginsDir as they were.
            Assert.Equal(before, File.ReadAllText(PluginConfig.ConfigPath));
            Assert.Equal((current, "Old.Cmd"), (_plugin.DllPath, _plugin.ClassName));
            Assert.Single(Directory.GetDirectories(PluginConfig.PluginsDir));
        }
    }
}
