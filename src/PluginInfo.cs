using System;
using Newtonsoft.Json;

namespace MeldeRex
{
    /// <summary>
    /// 插件信息类
    /// 内置插件和外部插件统一用这个类存储和读取
    /// </summary>
    public class PluginInfo
    {
        // ========== 核心字段（所有插件通用） ==========

        /// <summary>唯一标识，用来精确判断按钮状态</summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>显示名称（菜单里显示的名字）</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>当前运行实际加载的DLL路径（临时插件会先复制到工作目录）</summary>
        public string DllPath { get; set; } = string.Empty;

        /// <summary>源DLL路径（浏览添加时选择的原始文件路径）</summary>
        public string OriginalDllPath { get; set; } = string.Empty;

        /// <summary>反射加载使用的类名（格式：命名空间.类名）</summary>
        public string ClassName { get; set; } = string.Empty;

        /// <summary>版本号</summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>是否启用</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>来源 "manual" 或 "builtin"</summary>
        public string Source { get; set; } = "manual";

        /// <summary>插件注册别名</summary>
        public string Alias { get; set; } = string.Empty;

        /// <summary>当前显示的 Ribbon 图标 key</summary>
        public string IconKey { get; set; } = "";

        /// <summary>插件内置默认图标 key</summary>
        public string OriginalIconKey { get; set; } = "";

        /// <summary>显示说明（悬浮时显示在按钮名的下面）</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>气泡图片路径（悬浮按钮时显示的教程图）</summary>
        public string TooltipImage { get; set; } = "";

        /// <summary>添加时间</summary>
        public string AddedAt { get; set; } = DateTime.Now.ToString("o");

        /// <summary>更新时间</summary>
        public string UpdatedAt { get; set; } = DateTime.Now.ToString("o");
    }
}
