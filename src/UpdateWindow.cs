/*
 * Shows a window that compares an online plugin catalog with the locally configured plugins and
 * installs or updates the ones the user selects. Refresh runs when the window loads and when the
 * refresh button is clicked. It fetches the catalog, builds one row per catalog plugin matched to
 * a local plugin by name, and decides whether each row can be installed, updated or left alone.
 * OnApply acts on the selected actionable rows through OnlineInstaller, then calls Refresh again.
 * Refresh keeps the catalog's manager entry in _mgr, and OnDownloadManager reads it from the
 * banner button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;

namespace MeldeRex
{
    /// <summary>
    /// 更新窗口：从在线插件库拉取最新版本的插件与管理器。
    /// 版本对比：本地「版本」低于线上则提示更新；点「更新/安装所选」下载安装后刷新列表。
    /// </summary>
    internal class UpdateWindow : Window
    {
        private ListView _list;
        private TextBlock _status;
        private Border _mgrBanner;
        private TextBlock _mgrText;
        /// <summary>
        /// Holds the manager entry from the last catalog fetched. A failed fetch leaves the
        /// previous value in place but hides the banner whose button reads it.
        /// </summary>
        private CatalogManager _mgr;
        private Button _applyBtn;

        public UpdateWindow()
        {
            Title = "检查更新 — MeldeRex";
            Width = 700; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            ResizeMode = ResizeMode.CanResize;

            var root = new Grid { Margin = new Thickness(12) };
            // These row indices are the ones passed to Grid.SetRow below; inserting a row means
            // renumbering those calls.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 0 管理器横幅
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 1 说明
            root.RowDefinitions.Add(new RowDefinition());                                // 2 列表
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 3 状态
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 4 按钮

            // ---- 管理器横幅 ----
            _mgrBanner = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 244, 206)),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed
            };
            var mgrRow = new StackPanel { Orientation = Orientation.Horizontal };
            _mgrText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(138, 109, 0)) };
            mgrRow.Children.Add(_mgrText);
            var mgrBtn = new Button { Content = "⬇ 下载新版到桌面", Height = 28, Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            mgrBtn.Click += (_, __) => OnDownloadManager();
            mgrRow.Children.Add(mgrBtn);
            _mgrBanner.Child = mgrRow;
            Grid.SetRow(_mgrBanner, 0); root.Children.Add(_mgrBanner);

            // ---- 说明 ----
            var info = new TextBlock
            {
                Text = "在线插件库：melderex.example — 选中「可更新 / 可安装」的条目后点下方按钮。更新需联网下载。",
                Margin = new Thickness(0, 0, 0, 6), FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102))
            };
            Grid.SetRow(info, 1); root.Children.Add(info);

            // ---- 列表 ----
            _list = new ListView { SelectionMode = SelectionMode.Extended };
            // Each column binds to an OnlinePluginRow property by name; a misspelled name shows a
            // blank column rather than raising an error.
            var gv = new GridView();
            gv.Columns.Add(new GridViewColumn { Header = "名称", Width = 110, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
            gv.Columns.Add(new GridViewColumn { Header = "本地版本", Width = 75, DisplayMemberBinding = new System.Windows.Data.Binding("LocalVersion") });
            gv.Columns.Add(new GridViewColumn { Header = "线上版本", Width = 75, DisplayMemberBinding = new System.Windows.Data.Binding("OnlineVersion") });
            gv.Columns.Add(new GridViewColumn { Header = "状态", Width = 120, DisplayMemberBinding = new System.Windows.Data.Binding("StatusText") });
            gv.Columns.Add(new GridViewColumn { Header = "说明", Width = 240, DisplayMemberBinding = new System.Windows.Data.Binding("Notes") });
            _list.View = gv;
            var border = new Border { Child = _list, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)), ClipToBounds = true };
            Grid.SetRow(border, 2); root.Children.Add(border);

            // ---- 状态 ----
            _status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)) };
            Grid.SetRow(_status, 3); root.Children.Add(_status);

            // ---- 按钮 ----
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            _applyBtn = new Button { Content = "⬇ 更新/安装所选", Height = 32, Width = 140, Margin = new Thickness(0, 0, 8, 0), FontWeight = FontWeights.Bold };
            _applyBtn.Click += (_, __) => OnApply();
            btns.Children.Add(_applyBtn);
            var refreshBtn = new Button { Content = "刷新", Height = 32, Width = 70, Margin = new Thickness(0, 0, 8, 0) };
            refreshBtn.Click += (_, __) => Refresh();
            btns.Children.Add(refreshBtn);
            var closeBtn = new Button { Content = "关闭", Height = 32, Width = 70 };
            closeBtn.Click += (_, __) => Close();
            btns.Children.Add(closeBtn);
            Grid.SetRow(btns, 4); root.Children.Add(btns);

            Content = root;
            // The first fetch runs once the window is loaded rather than in the constructor, so
            // the window is already on screen while the wait cursor shows.
            Loaded += (_, __) => Refresh();
        }

        /// <summary>拉取在线插件库并与本地列表比对。</summary>
        private void Refresh()
        {
            // The finally block restores the cursor even if the fetch or the row building throws;
            // such an exception is not caught here.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                var catalog = OnlineCatalog.Fetch(8000);
                // A null catalog is treated as no connection. The list is cleared and the apply
                // button disabled, so OnApply has no rows to act on.
                if (catalog == null)
                {
                    _mgrBanner.Visibility = Visibility.Collapsed;
                    _list.ItemsSource = null;
                    _status.Text = "无法连接在线插件库（melderex.example），请检查网络后点「刷新」重试。";
                    _applyBtn.IsEnabled = false;
                    return;
                }

                // ---- 管理器自提示横幅 ----
                _mgr = catalog.Manager;
                // The banner appears only when CompareVersions(online manager, current) is
                // positive; an equal or lower version, or no manager entry, keeps it collapsed.
                if (_mgr != null && OnlineCatalog.CompareVersions(_mgr.Version, AppInfo.Version) > 0)
                {
                    _mgrText.Text = "管理器有新版本 v" + _mgr.Version + "（当前 v" + AppInfo.Version + "）"
                                  + (string.IsNullOrWhiteSpace(_mgr.Notes) ? "" : " — " + _mgr.Notes);
                    _mgrBanner.Visibility = Visibility.Visible;
                }
                else _mgrBanner.Visibility = Visibility.Collapsed;

                var config = PluginConfig.Load();
                var rows = new List<OnlinePluginRow>();
                // A missing plugin list is treated as empty. Null entries and entries without a
                // name are skipped, because pairing is by name.
                foreach (var cp in catalog.Plugins ?? new List<CatalogPlugin>())
                {
                    if (cp == null || string.IsNullOrWhiteSpace(cp.Name)) continue;
                    // Local and online plugins are paired by display name, not by Id; if several
                    // local plugins share a name, the first one is used.
                    var local = config.Plugins.FirstOrDefault(p => p.Name == cp.Name);
                    var row = new OnlinePluginRow { Name = cp.Name, OnlineVersion = cp.Version, Notes = cp.Notes, Local = local, Online = cp };
                    if (local == null)
                    {
                        // Local stays null here, which later routes the row to
                        // InstallOnlinePlugin.
                        row.LocalVersion = "—"; row.StatusText = "可安装 ＋"; row.IsInstall = true;
                    }
                    else
                    {
                        row.LocalVersion = string.IsNullOrWhiteSpace(local.Version) ? "未记录" : local.Version;
                        // The plugin counts as present if either the loaded copy or the originally
                        // chosen DLL exists; null paths become an empty string, for which
                        // File.Exists is false.
                        var exists = File.Exists(local.DllPath ?? "") || File.Exists(local.OriginalDllPath ?? "");
                        if (!exists)
                        {
                            // Example: a configured plugin whose two DLL paths are both gone is
                            // marked IsInstall, yet Local is set, so OnApply calls
                            // UpdateExistingPlugin for it.
                            row.StatusText = "本地文件缺失，可安装 ＋"; row.IsInstall = true;
                        }
                        else if (OnlineCatalog.IsComparable(local.Version))
                        {
                            // A positive result marks an update and zero marks the row up to date;
                            // a negative result only labels the row and sets no action flag.
                            int cmp = OnlineCatalog.CompareVersions(cp.Version, local.Version);
                            if (cmp > 0) { row.StatusText = "可更新 ⬆"; row.IsUpdate = true; }
                            else if (cmp == 0) row.StatusText = "已是最新 ✓";
                            else row.StatusText = "线上版本较旧";
                        }
                        else { row.StatusText = "版本未知，可更新"; row.IsUpdate = true; }
                    }
                    rows.Add(row);
                }

                _list.ItemsSource = rows;
                _status.Text = "共 " + rows.Count + " 项，其中可更新 " + rows.Count(r => r.IsUpdate) + " 项、可安装 " + rows.Count(r => r.IsInstall) + " 项。";
                // Enabled only when at least one row can be updated or installed; the selection is
                // filtered again in OnApply.
                _applyBtn.IsEnabled = rows.Any(r => r.IsUpdate || r.IsInstall);
            }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>批量更新/安装选中的条目。</summary>
        private void OnApply()
        {
            // The list allows extended selection, so Ctrl and Shift multi-select work. Selected
            // rows that are up to date, or older online, are dropped here.
            var targets = _list.SelectedItems.Cast<OnlinePluginRow>().Where(r => r.IsUpdate || r.IsInstall).ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show("请先选中「可更新」或「可安装」的条目（可按住 Ctrl 多选）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // For updates the local column text is shown as is, which may be the placeholder for
            // an unrecorded version.
            var lines = string.Join("\n", targets.Select(r => r.IsUpdate
                ? "  更新 " + r.Name + "：" + r.LocalVersion + " → v" + r.OnlineVersion
                : "  安装 " + r.Name + " v" + r.OnlineVersion + "（本地未装）"));
            var go = MessageBox.Show("即将执行以下操作：\n\n" + lines + "\n\n是否继续？",
                "确认更新", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (go != MessageBoxResult.Yes) return;

            // One config instance is loaded for the whole batch and passed to every installer
            // call, so changes one call makes to it are seen by the next.
            var config = PluginConfig.Load();
            int ok = 0;
            var fail = new List<string>();
            foreach (var row in targets)
            {
                // The choice follows row.Local, not IsInstall: any row matched to a local plugin
                // goes through UpdateExistingPlugin.
                string err = row.Local != null
                    ? OnlineInstaller.UpdateExistingPlugin(config, row.Local, row.Online)
                    : OnlineInstaller.InstallOnlinePlugin(config, row.Online);
                // A null return means success; any other string is the error text listed in the
                // summary.
                if (err == null) ok++; else fail.Add(row.Name + "：" + err);
            }

            // 生效提示：临时启用免重启，旧版本文件及原版加载残留改由 Revit 启动时自动清理。
            string msg = ok > 0
                ? "完成 " + ok + " 项。\n\n"
                  + "• 可通过「临时启用」立即使用刚更新的插件（旧版本文件将在下次启动 Revit 时自动移入回收站）\n"
                  + "• 如本次更新了多个插件，请在更新完成后重启 Revit。\n"
                  + "• 新安装的插件重启 Revit 后出现在 Ribbon 上。"
                : "没有成功完成的项目。";
            if (fail.Count > 0) msg += "\n\n失败 " + fail.Count + " 项：\n" + string.Join("\n", fail);
            MessageBox.Show(msg, "更新完成", MessageBoxButton.OK, fail.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // The catalog is fetched again so the statuses reflect the versions just installed.
            Refresh();
        }

        /// <summary>下载管理器新版到桌面并提示直接运行安装。</summary>
        private void OnDownloadManager()
        {
            // Nothing happens without a manager entry or a download URL.
            if (_mgr == null || string.IsNullOrEmpty(_mgr.Url)) return;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The file goes to the current user's desktop, with the online manager version in
                // its name.
                string dest = Path.Combine(desktop, "MeldeRex插件管理器_v" + _mgr.Version + ".exe");
                string err;
                if (OnlineCatalog.DownloadFile(_mgr.Url, dest, out err))
                    MessageBox.Show("已下载到桌面：\n" + dest + "\n\n关闭 Revit 后运行它完成安装。", "下载完成", MessageBoxButton.OK, MessageBoxImage.Information);
                else MessageBox.Show("下载失败：\n" + err, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { Mouse.OverrideCursor = null; }
        }
    }
}
