/*
 * Builds a Revit ribbon from the plugin configuration at startup and defines the commands its
 * management buttons run. OnStartup first clears any temporary-plugin fields left in the config,
 * then checks whether the raw config file parses as JSON, then for each configured tab adds a
 * button for every enabled plugin whose DLL exists, plus a management panel on the tab named
 * "MeldeRex". CommandTest and CommandTestReadOnly load a DLL the user picks and run one of its
 * command classes. CommandTempEnable runs a temporary plugin recorded in the config from the DLL's
 * bytes. CommandHub and CommandCheckUpdate only open windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace MeldeRex
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// Runs once when Revit loads the add-in; returning Succeeded keeps the add-in loaded.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            PluginConfig.ProcessPendingCleanup();
            var config = PluginConfig.Load();
            // Temporary-plugin fields from an earlier session are wiped, so CommandTempEnable only
            // sees entries recorded after this startup. The save happens only when something was
            // actually set, so a clean config is not rewritten on every start.
            if (!string.IsNullOrWhiteSpace(config.TempPluginDll)
                || (config.TempPlugins != null && config.TempPlugins.Count > 0))
            {
                config.TempPluginDll = null;
                config.TempPluginClass = null;
                config.TempPluginName = null;
                config.TempPlugins = new List<TempPluginEntry>();
                PluginConfig.Save(config);
            }

            // The corruption check reads the file again on its own and does not change the config
            // already loaded. Blank content or content under 2 trimmed characters is never parsed,
            // so it is never flagged.
            bool fileCorrupted = false;
            try
            {
                if (File.Exists(PluginConfig.ConfigPath))
                {
                    var content = File.ReadAllText(PluginConfig.ConfigPath);
                    if (!string.IsNullOrWhiteSpace(content) && content.Trim().Length >= 2)
                        JsonConvert.DeserializeObject(content);
                }
            }
            catch
            {
                fileCorrupted = true;
            }

            foreach (var t in config.Tabs)
            {
                var tabName = t.Name;
                bool isTestTab = tabName == "MeldeRex";

                // Revit throws ArgumentException when a tab with this name already exists, for
                // example when two config entries share a name. Swallowing it lets panels go onto
                // the existing tab.
                try { app.CreateRibbonTab(tabName); } catch (ArgumentException) { }

                // Ids that resolve to nothing, disabled plugins and plugins whose DLL is missing
                // are dropped without notice. Button order follows PluginIds.
                var plugins = t.PluginIds
                    .Select(id => PluginConfig.FindPlugin(config, id))
                    .Where(p => p != null && p.Enabled && File.Exists(p.DllPath))
                    .ToList();

                // The plugin panel is created only when at least one button will go on it, so a
                // tab with no usable plugins stays empty.
                if (plugins.Count > 0)
                {
                    var panel = app.CreateRibbonPanel(tabName, "插件");
                    foreach (var p in plugins)
                    {
                        try
                        {
                            // The internal name "FP_" + Id must be unique within the panel. Any
                            // exception while building or adding this button is caught below, so
                            // only that plugin loses its button. The label falls back to Name when
                            // Alias is blank.
                            var btnData = new PushButtonData("FP_" + p.Id, string.IsNullOrWhiteSpace(p.Alias) ? p.Name : p.Alias, p.DllPath, p.ClassName);
                            btnData.ToolTip = string.IsNullOrWhiteSpace(p.Description) ? p.Name : p.Description;
                            btnData.LargeImage = string.IsNullOrWhiteSpace(p.IconKey) ? null : IconPool.Get(p.IconKey);
                            if (!string.IsNullOrWhiteSpace(p.TooltipImage) && File.Exists(p.TooltipImage))
                            {
                                try
                                {
                                    // Freezing makes the bitmap immutable and usable from any
                                    // thread. A bad image path only drops the tooltip image, and
                                    // the button is still added.
                                    var bmp = new BitmapImage(new Uri(p.TooltipImage));
                                    bmp.Freeze();
                                    btnData.ToolTipImage = bmp;
                                }
                                catch { }
                            }
                            panel.AddItem(btnData);
                        }
                        catch { }
                    }
                }

                // Management buttons appear only on a tab named exactly "MeldeRex". A config
                // without that tab offers no test, hub or update buttons.
                if (isTestTab)
                {
                    // Panels show in creation order, so management sits after the plugin panel on
                    // this tab.
                    var testPanel = app.CreateRibbonPanel(tabName, "管理");

                    var splitData = new SplitButtonData("FP_TestSplit", "测试插件");
                    var splitBtn = testPanel.AddItem(splitData) as SplitButton;

                    // Every management button points at this assembly's own location and a full
                    // class name string, so renaming or moving a command class leaves its button
                    // pointing at nothing.
                    var btnManual = new PushButtonData("FP_TestManual", "手动测试",
                        typeof(App).Assembly.Location, "MeldeRex.CommandTest");
                    btnManual.ToolTip = "手动模式（可修改模型）— 选 DLL 直接运行";
                    btnManual.LargeImage = IconPool.Get(IconPool.Wrench);
                    splitBtn.AddPushButton(btnManual);

                    var btnReadOnly = new PushButtonData("FP_TestReadOnly", "只读测试",
                        typeof(App).Assembly.Location, "MeldeRex.CommandTestReadOnly");
                    btnReadOnly.ToolTip = "只读模式（禁止修改模型）— 安全测试";
                    btnReadOnly.LargeImage = IconPool.Get(IconPool.Lock);
                    splitBtn.AddPushButton(btnReadOnly);

                    var btnTempEnable = new PushButtonData("FP_Temp", "临时启用",
                        typeof(App).Assembly.Location, "MeldeRex.CommandTempEnable");
                    btnTempEnable.ToolTip = "运行最近一次添加的插件（无需重启 Revit）";
                    btnTempEnable.LargeImage = IconPool.Get(IconPool.Temp);
                    testPanel.AddItem(btnTempEnable);

                    var btnHub = new PushButtonData("FP_Hub", "插件管理",
                        typeof(App).Assembly.Location, "MeldeRex.CommandHub");
                    btnHub.ToolTip = "打开 MeldeRex 插件管理面板";
                    btnHub.LargeImage = IconPool.Get(IconPool.Gear);
                    testPanel.AddItem(btnHub);

                    var btnHelp = new PushButtonData("FP_Help", "帮助",
                        typeof(App).Assembly.Location, "MeldeRex.CommandHelp");
                    btnHelp.ToolTip = "MeldeRex 使用指南";
                    // LoadHelpIcon supplies a fallback so the help button still gets an icon when
                    // the pooled image is missing.
                    btnHelp.LargeImage = LoadHelpIcon();
                    testPanel.AddItem(btnHelp);

                    var btnCheckUpdate = new PushButtonData("FP_CheckUpdate", "检查更新",
                        typeof(App).Assembly.Location, "MeldeRex.CommandCheckUpdate");
                    btnCheckUpdate.ToolTip = "从 plugins.example 在线插件库检查插件更新与新插件";
                    btnCheckUpdate.LargeImage = IconPool.Get(IconPool.Wrench);
                    testPanel.AddItem(btnCheckUpdate);
                }
            }

            // The warning is shown only after the whole ribbon is built.
            if (fileCorrupted)
                TaskDialog.Show("MeldeRex", "plugins.json 配置文件损坏，已使用默认配置。");

            // 后台检查更新
            System.Threading.ThreadPool.QueueUserWorkItem(_ => OnlineCatalog.CheckManagerUpdateOnStartup());

            // The update check above runs on a thread-pool thread, so startup returns without
            // waiting for it. Work done there runs off Revit's main thread.
            return Result.Succeeded;
        }

        /// <summary>
        /// If IconPool.Get returns null for the named key, the ?? operator falls back to the gear
        /// icon.
        /// </summary>
        private static BitmapSource LoadHelpIcon()
        {
            // 帮助按钮：新图标 → 插件管理图标 兜底
            return IconPool.Get("Friday App Icon-1783958018628")
                ?? IconPool.Get(IconPool.Gear);
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CommandHub : IExternalCommand
    {
        /// <summary>
        /// Shows the hub modally and reports Succeeded whatever the user did in it.
        /// </summary>
        public Result Execute(ExternalCommandData cmd, ref string msg, ElementSet elems)
        {
            var win = new HubWindow(cmd.Application);
            win.ShowDialog();
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Manual transaction mode lets the loaded command open and commit its own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CommandTest : IExternalCommand
    {
        public Result Execute(ExternalCommandData cmd, ref string msg, ElementSet elems)
        {
            var choose = new OpenFileDialog
            {
                Title = "选择要测试的插件 DLL",
                Filter = "DLL 文件|*.dll"
            };
            // ShowDialog returns bool?, so a cancelled dialog and a null result both end the
            // command as Cancelled.
            if (choose.ShowDialog() != true) return Result.Cancelled;
            string path = choose.FileName;

            string className;
            try
            {
                Type cmdType = typeof(IExternalCommand);
                // LoadFrom puts the assembly into the domain for the rest of the session, because
                // it cannot be unloaded.
                var asm = Assembly.LoadFrom(path);
                // Only public, non-abstract classes assignable to IExternalCommand qualify.
                // Sorting by full name keeps the picker order stable; for example, B.Run and
                // A.Check are listed as A.Check, B.Run.
                var classNames = asm.GetExportedTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && cmdType.IsAssignableFrom(t))
                    .Select(t => t.FullName)
                    .OrderBy(n => n)
                    .ToList();
                if (classNames.Count == 0)
                {
                    TaskDialog.Show("无法测试", "DLL 中没有找到实现 IExternalCommand 的类。");
                    return Result.Failed;
                }
                if (classNames.Count == 1)
                {
                    className = classNames[0];
                }
                else
                {
                    // With several candidates, the user picks one. Closing the picker without a
                    // choice leaves SelectedClass null, which becomes Cancelled.
                    var picker = new ClassPickerDialog(classNames, Path.GetFileName(path))
                    {
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
                    };
                    picker.ShowDialog();
                    if (picker.SelectedClass == null) return Result.Cancelled;
                    className = picker.SelectedClass;
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("加载失败", ex.Message);
                return Result.Failed;
            }

            try
            {
                // Calling LoadFrom again with the same path returns the assembly already loaded
                // above, not a second copy.
                var asm = Assembly.LoadFrom(path);
                var type = asm.GetType(className);
                // Activator needs a public parameterless constructor. Because msg and elems are
                // passed through by reference, a failure message set by the plugin reaches Revit.
                var instance = (IExternalCommand)Activator.CreateInstance(type);
                return instance.Execute(cmd, ref msg, elems);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("测试失败", ex.Message);
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Identical to CommandTest except for this attribute. Under ReadOnly, Revit rejects
    /// transactions that the loaded command tries to start, because the mode belongs to this
    /// wrapper command.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CommandTestReadOnly : IExternalCommand
    {
        public Result Execute(ExternalCommandData cmd, ref string msg, ElementSet elems)
        {
            var choose = new OpenFileDialog
            {
                Title = "选择要测试的插件 DLL（只读模式）",
                Filter = "DLL 文件|*.dll"
            };
            if (choose.ShowDialog() != true) return Result.Cancelled;
            string path = choose.FileName;

            string className;
            try
            {
                Type cmdType = typeof(IExternalCommand);
                var asm = Assembly.LoadFrom(path);
                var classNames = asm.GetExportedTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && cmdType.IsAssignableFrom(t))
                    .Select(t => t.FullName)
                    .OrderBy(n => n)
                    .ToList();
                if (classNames.Count == 0)
                {
                    TaskDialog.Show("无法测试", "DLL 中没有找到实现 IExternalCommand 的类。");
                    return Result.Failed;
                }
                if (classNames.Count == 1)
                {
                    className = classNames[0];
                }
                else
                {
                    var picker = new ClassPickerDialog(classNames, Path.GetFileName(path))
                    {
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
                    };
                    picker.ShowDialog();
                    if (picker.SelectedClass == null) return Result.Cancelled;
                    className = picker.SelectedClass;
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("加载失败", ex.Message);
                return Result.Failed;
            }

            try
            {
                var asm = Assembly.LoadFrom(path);
                var type = asm.GetType(className);
                var instance = (IExternalCommand)Activator.CreateInstance(type);
                return instance.Execute(cmd, ref msg, elems);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("测试失败", ex.Message);
                return Result.Failed;
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CommandTempEnable : IExternalCommand
    {
        public Result Execute(ExternalCommandData cmd, ref string msg, ElementSet elems)
        {
            // Entries come from the config list, with the single legacy fields as a fallback.
            var config = PluginConfig.Load();

            // 收集同一批次的所有插件条目
            var entries = new List<TempPluginEntry>();
            // Null entries and entries with a blank Dll are skipped before the legacy fields are
            // considered.
            if (config.TempPlugins != null)
                entries.AddRange(config.TempPlugins.Where(t => t != null && !string.IsNullOrWhiteSpace(t.Dll)));
            // 兼容旧版单字段
            if (entries.Count == 0 && !string.IsNullOrWhiteSpace(config.TempPluginDll))
                entries.Add(new TempPluginEntry
                {
                    Dll = config.TempPluginDll,
                    Class = config.TempPluginClass,
                    Name = config.TempPluginName
                });
            // Entries whose file no longer exists are dropped after both sources are merged.
            entries = entries.Where(e => File.Exists(e.Dll)).ToList();

            if (entries.Count == 0)
            {
                TaskDialog.Show("临时启用", "暂无待启用的插件。\n请先在管理面板中「添加新插件」。");
                return Result.Failed;
            }

            // 优先最近添加的插件；否则多个插件时弹出选择窗，单一时直接执行
            var picked = entries.FirstOrDefault(e => e.Dll == config.TempPluginDll);
            if (picked == null)
            {
                picked = entries[0];
                if (entries.Count > 1)
                {
                    var picker = new TempPluginPickerDialog(entries);
                    picker.ShowDialog();
                    picked = picker.Selected;
                    if (picked == null) return Result.Cancelled;
                }
            }

            // The class name is required, because nothing is scanned for here.
            if (string.IsNullOrWhiteSpace(picked.Class))
            {
                TaskDialog.Show("临时启用", "插件类名缺失，无法运行。");
                return Result.Failed;
            }

            try
            {
                string pluginDir = Path.GetDirectoryName(picked.Dll);

                // An assembly loaded from bytes has no file location, so the runtime cannot probe
                // its folder. This resolver looks for a dependency by simple name next to the
                // plugin DLL and also loads it from bytes.
                ResolveEventHandler resolver = (s, e) =>
                {
                    try
                    {
                        string asmName = new AssemblyName(e.Name).Name + ".dll";
                        string candidate = Path.Combine(pluginDir, asmName);
                        if (File.Exists(candidate))
                            return Assembly.Load(File.ReadAllBytes(candidate));
                    }
                    catch { }
                    return null;
                };
                // The resolver is active only while the plugin loads and runs Execute.
                // Dependencies first needed after Execute returns are not resolved through it.
                AppDomain.CurrentDomain.AssemblyResolve += resolver;

                try
                {
                    // Reading bytes leaves the DLL file unlocked, so it can be rebuilt and run
                    // again. Each run adds a new copy to the domain.
                    var asmBytes = File.ReadAllBytes(picked.Dll);
                    var pluginAsm = Assembly.Load(asmBytes);
                    var type = pluginAsm.GetType(picked.Class);
                    // GetType returns null rather than throwing when the class is absent.
                    if (type == null)
                    {
                        TaskDialog.Show("临时启用失败", "类 " + picked.Class + " 在 DLL 中不存在。");
                        return Result.Failed;
                    }
                    var instance = (IExternalCommand)Activator.CreateInstance(type);
                    return instance.Execute(cmd, ref msg, elems);
                }
                finally
                {
                    // Removing the resolver in finally keeps it from piling up across runs, even
                    // after an exception or an early return.
                    AppDomain.CurrentDomain.AssemblyResolve -= resolver;
                }
            }
            catch (Exception ex)
            {
                // This catch reports file-read, load, cast and constructor errors, plus any
                // exception thrown by the plugin's own Execute.
                TaskDialog.Show("临时启用失败", ex.Message);
                return Result.Failed;
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CommandCheckUpdate : IExternalCommand
    {
        public Result Execute(ExternalCommandData cmd, ref string msg, ElementSet elems)
        {
            // Opens the update window modally and reports Succeeded whatever happens in it.
            var win = new UpdateWindow();
            win.ShowDialog();
            return Result.Succeeded;
        }
    }
}
