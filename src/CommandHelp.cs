/*
 * Builds a WPF help window for the MeldeRex Revit command and shows it modally. A fixed list of
 * title/body pairs is turned into styled text blocks, followed by a development-guidelines
 * section, a button that saves the guidelines Markdown file, a button that empties the plugin
 * recycle bin, and a contact line. The storage section and both buttons rely on paths and
 * operations exposed by `PluginConfig` and `IconPool`. `Execute` blocks on the window and returns
 * only after the user closes it.
 */
using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MeldeRex
{
    /// <summary>
    /// Manual mode makes Revit open no transaction automatically, and this command opens none, so
    /// nothing here can change the model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CommandHelp : IExternalCommand
    {
        /// <summary>
        /// The command data, message and element set are never read, and the result is always
        /// Succeeded. Failures inside the buttons are reported by their own dialogs rather than
        /// through the return value.
        /// </summary>
        public Result Execute(ExternalCommandData cmd, ref string msg, ElementSet elems)
        {
            // The window has a fixed 520×500 size and cannot be resized, so the scroll viewer
            // below is what makes the long content reachable.
            var w = new System.Windows.Window { Title = "MeldeRex 帮助", Width = 520, Height = 500, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen, Topmost = true, ResizeMode = System.Windows.ResizeMode.NoResize };
            var scroll = new System.Windows.Controls.ScrollViewer();
            var sp = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };

            // Title
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "MeldeRex 插件管理器 — 使用指南", FontSize = 16, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(0, 0, 0, 14) });

            // Each item: title (blue) + body
            var items = new[] {
                ("1. 添加插件", "打开「插件管理」面板 → 选中一个标签页 →「添加新插件」→\n浏览选择 DLL → 系统自动扫描 IExternalCommand 类 → 确认显示名称 → 保存。\nDLL 自动复制到工作目录，重启 Revit 后插件出现在 Ribbon 上。"),
                ("2. 快速测试（替代 Add-In Manager）", "Ribbon「测试插件 ▼」下拉按钮：\n• 手动测试 — 选 DLL 直接运行（可修改模型）\n• 只读测试 — 安全模式（禁止修改模型）\n无需注册、无需重启，适合开发调试。效果等同于 Add-In Manager 的 Load + Run。"),
                ("3. 临时启用（不重启 Revit 运行新插件）", "添加新插件后，Revit 需要重启才能在 Ribbon 上看到按钮。\n「临时启用」按钮会列出本次会话新增的全部插件：\n单击选中、双击或回车即可立即运行，无需重启 Revit。\n可以给这个按钮设 Revit 快捷键。\n重启 Revit 后，插件有自己的永久按钮，临时启用自动清空。"),
                ("4. 标签页管理", "左侧面板：\n• 新增标签页 — 创建自定义分组（如\"建筑工具\"）\n• 重命名标签页 — 修改名称\n• 删除标签页 — 移除自定义标签页（MeldeRex 默认标签页不可删除）\nMeldeRex 标签页显示\"（默认）\"标识。"),
                ("5. 插件别名", "选中插件 →「设置别名」→ Ribbon 按钮显示别名而非原名。\n更新 DLL 后别名不丢失，快捷键绑定不受影响。"),
                ("6. 更新插件", "插件版本升级：选中条目 →「更新插件」→ 选择新版 DLL。\nDLL 自动复制到工作目录，名称、别名、图标、标签页位置全部保留。"),
                ("7. 更换图标", "选中插件 →「更换图标」→ 从 17 个预设图标中选择，\n或「从本地添加」导入 PNG/JPG。图标自动做圆角处理。\n点击「恢复原图标」回到插件默认图标。"),
                ("8. 插件排序 / 启用禁用", "上下箭头调整 Ribbon 按钮顺序。「启用/禁用」切换，\n禁用的插件在 Ribbon 不显示但配置保留。"),
                ("9. 添加已有插件", "从全局插件池中选择已注册的插件加入当前标签页，\n同一插件可出现在多个标签页，各自独立管理。"),
                ("10. 保存与未保存标记", "插件操作（添加/更新/删除/别名/图标/排序/启禁用）自动保存，无需手动操作。\n标签页操作（新增/重命名/删除标签页）需点击左栏「💾 保存标签设置」：\n窗口标题出现 \"*\" 表示标签设置未保存，保存后星号消失，重启 Revit 生效。"),
                ("11. 在线更新", "Ribbon「检查更新」按钮：连接在线插件库（plugins.example），\n显示每个插件本地版本与线上版本的对比，可更新的插件一键下载安装；\n也能安装线上有、本地没有的新插件。\n管理器自身有新版本时会弹黄色横幅，确认后下载到桌面，\n关闭 Revit 后运行安装包完成自更新。\n更新已启用的插件后：可立即用「临时启用」运行新版（旧版文件\n在下次启动 Revit 时自动移入回收站）；更新多个插件建议重启 Revit。"),
                ("12. 更新失败怎么办", "万一某个插件更新后异常（打不开 / 没反应 / 状态显示不对）：\n1. 打开「插件管理」→ 选中该插件 →「删除插件」\n2. 重启 Revit\n3. 重新「检查更新」→ 该插件会显示「可安装 +」→ 点它一键装回最新版\n   （或者用「添加新插件」手动导入本地 DLL）\n删除插件不会影响你的其他设置，旧文件自动移入回收站，随时可找回。"),
                ("配置存储", $"配置文件：\n{PluginConfig.ConfigPath}\n\n插件 DLL 副本：\n{PluginConfig.PluginsDir}\n\n回收站地址：\n{PluginConfig.RecycleBinDir}\n（彻底删除和更新插件时，旧文件移入此处）\n\n内置插件墓碑（删除过的内置插件不再随安装器恢复）：\n{PluginConfig.TombstonePath}\n\n图标库：\n{IconPool.IconDir}"),
            };

            // Each pair becomes two text blocks: a bold blue title with an 8-unit top margin that
            // separates entries, and a wrapped dark-grey body. The storage entry's paths are
            // interpolated when `Execute` runs, so they show the values current at that moment.
            foreach (var (title, body) in items)
            {
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontSize = 13, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(0, 8, 0, 4), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD4)) });
                sp.Children.Add(new System.Windows.Controls.TextBlock { Text = body, FontSize = 12, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 6), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)) });
            }
            // Development standard section
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "MeldeRex 插件开发推荐标准", FontSize = 13, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(0, 10, 0, 4), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD4)) });
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "为了让插件被 MeldeRex 更好地管理，开发时请遵循：\n• 一个 DLL 一个功能\n• 实现 IExternalCommand 接口\n• 类名简洁且不与其他插件重复\n• 依赖 DLL 和插件放同一目录", FontSize = 12, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 6), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)) });
            var dlBtn = new System.Windows.Controls.Button { Content = "📥 下载标准", Height = 30, Width = 120, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            dlBtn.Click += (_, __) =>
            {
                try
                {
                    // Lookup order is the folder of the assembly holding App, then
                    // AppData\MeldeRex, and only then a generated placeholder. A file in the first
                    // place shadows the others.
                    string stdPath = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "MeldeRex插件开发推荐标准.md");
                    if (!File.Exists(stdPath))
                        stdPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeRex", "MeldeRex插件开发推荐标准.md");
                    if (!File.Exists(stdPath))
                    {
                        // This placeholder text is used only when neither lookup location has the
                        // file.
                        var content = "# MeldeRex 插件开发推荐标准\n\n为了更好地通过 MeldeRex 插件管理器管理您开发的插件，插件的开发尽量遵循如下要求。\n\n详细内容请查阅 MeldeRex 插件管理器群的文档。\n";
                        var desktopCopy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "MeldeRex插件开发推荐标准.md");
                        // `Encoding.UTF8` writes a byte-order mark, and `WriteAllText` replaces
                        // any existing desktop file with the same name.
                        File.WriteAllText(desktopCopy, content, System.Text.Encoding.UTF8);
                        // The freshly written desktop copy then becomes the source for the save
                        // step, the same way a found file would.
                        stdPath = desktopCopy;
                    }
                    var saveDlg = new Microsoft.Win32.SaveFileDialog { Title = "保存推荐标准", Filter = "Markdown 文件|*.md", FileName = "MeldeRex插件开发推荐标准.md" };
                    // `ShowDialog` returns a nullable bool, so comparing to true treats both
                    // cancel (false) and null as "do nothing".
                    if (saveDlg.ShowDialog() == true)
                    {
                        // Overwrite is true because the save dialog has already asked the user
                        // about replacing an existing file.
                        File.Copy(stdPath, saveDlg.FileName, true);
                        TaskDialog.Show("下载完成", $"推荐标准已保存到：\n{saveDlg.FileName}");
                    }
                }
                catch (Exception ex) { TaskDialog.Show("下载失败", ex.Message); }
            };
            sp.Children.Add(dlBtn);

            // Clear recycle bin
            var clearRecyBtn = new System.Windows.Controls.Button { Content = "🗑 清空回收站", Height = 30, Width = 130, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 6, 0, 0), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red) };
            clearRecyBtn.Click += (_, __) =>
            {
                try
                {
                    // The bin counts as empty when the folder is missing or holds no files at any
                    // depth. For example, a folder containing only empty subfolders gets the
                    // "already empty" message and `ClearRecycleBin` is not called.
                    if (!Directory.Exists(PluginConfig.RecycleBinDir) || Directory.GetFiles(PluginConfig.RecycleBinDir, "*", System.IO.SearchOption.AllDirectories).Length == 0)
                    { TaskDialog.Show("清空回收站", "回收站已为空。"); return; }
                    PluginConfig.ClearRecycleBin();
                    // The success message is shown only if `ClearRecycleBin` returned without
                    // throwing. An exception skips it and lands in the catch below.
                    TaskDialog.Show("清空回收站", "回收站已清空。");
                }
                catch (Exception ex) { TaskDialog.Show("清空失败", ex.Message); }
            };
            sp.Children.Add(clearRecyBtn);

            // Contact author
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "联系作者", FontSize = 13, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(0, 10, 0, 4), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD4)) });
            // The contact line is plain text, not a link, so clicking it does nothing.
            sp.Children.Add(new System.Windows.Controls.TextBlock { Text = "📧 contact@mail.example", FontSize = 13, Margin = new System.Windows.Thickness(0, 0, 0, 10), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)) });

            scroll.Content = sp;
            w.Content = scroll;
            // `ShowDialog` blocks the Revit command until the window closes. The button handlers
            // run on the window's dispatcher while it is open, which is why they can call
            // `TaskDialog` directly.
            w.ShowDialog();
            return Result.Succeeded;
        }
    }
}
