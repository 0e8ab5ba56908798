/*
 * Defines the shape of plugins.json as Newtonsoft.Json reads and writes it, with each property
 * mapped to the key in its JsonProperty attribute. Every list starts empty, so a key absent from
 * the file leaves an empty list; an explicit JSON null still sets null. The plugins, the tabs with
 * their plugin ID lists, the temporary plugin entries and the pending-cleanup paths all live in
 * this one object, which PluginConfig loads and saves as a whole.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MeldeRex
{
    /// <summary>
    /// 插件配置数据类
    /// 配置文件路径：%APPDATA%\MeldeRex\plugins.json
    /// 所有插件都通过 config.Plugins 统一管理
    /// </summary>
    public class PluginConfigData
    {
        /// <summary>配置文件版本</summary>
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0";

        /// <summary>所有插件列表（外部和内置都在这里）</summary>
        [JsonProperty("plugins")]
        public List<PluginInfo> Plugins { get; set; } = new List<PluginInfo>();

        /// <summary>Ribbon Tab 列表</summary>
        [JsonProperty("tabs")]
        public List<TabConfig> Tabs { get; set; } = new List<TabConfig>();

        /// <summary>临时插件列表</summary>
        [JsonProperty("temp_plugins")]
        public List<TempPluginEntry> TempPlugins { get; set; } = new List<TempPluginEntry>();

        /// <summary>待清理的路径列表（文件挪到回收站、目录走回收站）</summary>
        [JsonProperty("pending_cleanup")]
        public List<string> PendingCleanup { get; set; } = new List<string>();

        /// <summary>兼容保留：旧配置字段，读取时不会报错。</summary>
        [JsonProperty("temp_plugin_dll")]
        public string TempPluginDll { get; set; }

        /// <summary>
        /// These fields are kept only so older files still deserialize. A value read here is
        /// written back unchanged by Save, and an absent one is written as null.
        /// </summary>
        [JsonProperty("temp_plugin_class")]
        public string TempPluginClass { get; set; }

        [JsonProperty("temp_plugin_name")]
        public string TempPluginName { get; set; }

        /// <summary>读取配置文件失败时为 true，这份配置不写回磁盘。</summary>
        [JsonIgnore]
        public bool LoadFailed { get; set; }
    }

    /// <summary>临时插件条目</summary>
    public class TempPluginEntry
    {
        /// <summary>DLL 完整路径</summary>
        [JsonProperty("dll")]
        public string Dll { get; set; }

        /// <summary>命名空间 + 类名</summary>
        [JsonProperty("class")]
        public string Class { get; set; }

        /// <summary>插件显示名</summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>Tab 配置数据</summary>
    public class TabConfig
    {
        /// <summary>Ribbon Tab 名称</summary>
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>这个 Tab 菜单名称</summary>
        [JsonIgnore]
        public string DisplayName => Name == "MeldeRex" ? Name + "（默认）" : Name;

        /// <summary>当前放进这个 Tab 的插件 ID 列表</summary>
        [JsonProperty("plugin_ids")]
        public List<string> PluginIds { get; set; } = new List<string>();
    }
}
