/*
 * Checks PluginConfig's JSON store under the profile. For a missing, broken or tab-less file, Load
 * falls back to a default MeldeRex tab, and that default is not saved over a file it failed to
 * read. A saved config is written with snake_case keys and reads back intact. Tombstones live in
 * their own file at TombstonePath.
 */
using System.Collections.Generic;
using System.IO;
using MeldeRex;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeldeRex.Tests
{
    /// <summary>The config store that every job reads, and the built-in plugins' tombstones.</summary>
    public class ConfigTests : ProfileFixture
    {
        [Fact]
        public void MissingOrUnreadableFileGivesDefaultTab()
        {
            // ConfigPath lies under this test's profile, so these tests never touch a real config.
            Assert.StartsWith(Profile, PluginConfig.ConfigPath);
            Assert.Equal("MeldeRex", Assert.Single(PluginConfig.Load().Tabs).Name);

            Directory.CreateDirectory(Path.GetDirectoryName(PluginConfig.ConfigPath));
            // Truncated JSON makes Load return the same default: one MeldeRex tab and no plugins.
            File.WriteAllText(PluginConfig.ConfigPath, "{ \"plugins\": [ 坏");
            var config = PluginConfig.Load();
            Assert.Equal("MeldeRex", Assert.Single(config.Tabs).Name);
            Assert.Empty(config.Plugins);

            // The default stand-in is never saved over the file it could not read.
            PluginConfig.AddPendingCleanup(@"C:\p\old");
            // Save reports the refusal through its false result rather than by throwing.
            Assert.False(PluginConfig.Save(config));
            Assert.Equal("{ \"plugins\": [ 坏", File.ReadAllText(PluginConfig.ConfigPath));
        }

        [Fact]
        public void EmptyTabsGetDefaultTabBack()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PluginConfig.ConfigPath));
            // An explicit empty tabs array is treated like a missing one, while plugins in the
            // same file are still read.
            File.WriteAllText(PluginConfig.ConfigPath, "{ \"plugins\": [ { \"Id\": \"a\", \"Name\": \"墙\" } ], \"tabs\": [] }");

            var config = PluginConfig.Load();
            Assert.Equal("MeldeRex", Assert.Single(config.Tabs).Name);
            Assert.Equal("墙", PluginConfig.FindPlugin(config, "a").Name);
        }

        [Fact]
        public void SaveThenLoadKeepsEverythingUnderDeclaredNames()
        {
            var config = PluginConfig.Load();
            var plugin = new PluginInfo { Name = "墙工具", DllPath = @"C:\p\Wall.dll", ClassName = "Acme.WallCmd", Alias = "墙" };
            config.Plugins.Add(plugin);
            // Load already supplies the default tab, so the added tab sits at index 1 both in the
            // JSON and in the reloaded list.
            config.Tabs.Add(new TabConfig { Name = "建筑工具", PluginIds = new List<string> { plugin.Id } });
            config.TempPlugins.Add(new TempPluginEntry { Dll = plugin.DllPath, Class = plugin.ClassName, Name = "墙" });
            config.PendingCleanup.Add(@"C:\p\old");
            Assert.True(PluginConfig.Save(config));

            var json = JObject.Parse(File.ReadAllText(PluginConfig.ConfigPath));
            // The file uses the keys tabs, plugin_ids, temp_plugins and pending_cleanup, not the
            // C# property names.
            Assert.Equal(plugin.Id, (string)json["tabs"][1]["plugin_ids"][0]);
            Assert.Equal("Acme.WallCmd", (string)json["temp_plugins"][0]["class"]);
            Assert.Equal(@"C:\p\old", (string)json["pending_cleanup"][0]);

            var back = PluginConfig.Load();
            var p = PluginConfig.FindPlugin(back, plugin.Id);
            // Every PluginInfo field set above, Alias and DllPath included, survives the round
            // trip.
            Assert.Equal(("墙工具", "Acme.WallCmd", "墙", @"C:\p\Wall.dll"), (p.Name, p.ClassName, p.Alias, p.DllPath));
            Assert.Equal(new[] { "MeldeRex", "建筑工具" }, back.Tabs.ConvertAll(t => t.Name));
            Assert.Equal(new[] { plugin.Id }, back.Tabs[1].PluginIds);
            Assert.Equal((@"C:\p\Wall.dll", "墙"), (Assert.Single(back.TempPlugins).Dll, back.TempPlugins[0].Name));
            Assert.Equal(new[] { @"C:\p\old" }, back.PendingCleanup);
        }

        [Fact]
        public void TombstoneIsAddedOnceAndReadBack()
        {
            PluginConfig.AddTombstone("内置墙工具");
            // Adding the same name a second time keeps a single entry.
            PluginConfig.AddTombstone("内置墙工具");
            Assert.Equal(new[] { "内置墙工具" }, PluginConfig.LoadTombstones());

            File.WriteAllText(PluginConfig.TombstonePath, "[ 坏");
            // A broken tombstone file reads as an empty list instead of throwing.
            Assert.Empty(PluginConfig.LoadTombstones());
        }
    }
}
