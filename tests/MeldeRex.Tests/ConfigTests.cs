using System.Collections.Generic;
using System.IO;
using MeldeRex;
using Xunit;

namespace MeldeRex.Tests
{
    public class ConfigTests : ProfileFixture
    {
        [Fact]
        public void MissingFileGivesDefaultTab()
        {
            var config = PluginConfig.Load();
            Assert.Equal("MeldeRex", Assert.Single(config.Tabs).Name);
            Assert.StartsWith(Profile, PluginConfig.ConfigPath);
        }

        [Fact]
        public void SaveThenLoadKeepsPluginsTabsAndTempPlugins()
        {
            var config = PluginConfig.Load();
            var plugin = new PluginInfo { Name = "墙工具", DllPath = @"C:\p\Wall.dll", ClassName = "Acme.WallCmd", Alias = "墙" };
            config.Plugins.Add(plugin);
            config.Tabs.Add(new TabConfig { Name = "建筑工具", PluginIds = new List<string> { plugin.Id } });
            config.TempPlugins.Add(new TempPluginEntry { Dll = plugin.DllPath, Class = plugin.ClassName, Name = "墙" });
            Assert.True(PluginConfig.Save(config));

            var back = PluginConfig.Load();
            var p = PluginConfig.FindPlugin(back, plugin.Id);
            Assert.Equal(("墙工具", "Acme.WallCmd", "墙"), (p.Name, p.ClassName, p.Alias));
            Assert.Equal(new[] { plugin.Id }, back.Tabs[1].PluginIds);
            Assert.Equal("Acme.WallCmd", Assert.Single(back.TempPlugins).Class);
        }
    }
}
