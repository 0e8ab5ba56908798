/*
 * Builds the WPF window that manages plugins: a list of ribbon tabs on the left and, on the right,
 * a grid of the plugins assigned to the selected tab. Both are drawn from one PluginConfigData
 * that is loaded in the constructor and written back through PluginConfig.Save. Tab edits (new,
 * rename, delete) only mark the window dirty until the save button is pressed. Plugin edits
 * (import, update, toggle, alias, icon, reorder, remove) save the whole config straight away.
 * Import and update load DLLs by reflection to find concrete IExternalCommand classes, copy them
 * into a per-plugin working folder and queue the plugin as the temporary-enable target. Zip input
 * is unpacked into temp folders listed in _zipDirs, which are cleared when each operation ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace MeldeRex
{
    public class HubWindow : Window
    {
        /// <summary>
        /// The one in-memory config that every handler reads and changes. Each PluginConfig.Save
        /// call writes this whole object. So a plugin operation also writes any tab edits still
        /// waiting for the save button, even though _isDirty stays set.
        /// </summary>
        private PluginConfigData _config;
        /// <summary>
        /// The tab whose PluginIds fill the grid and receive new plugins. The constructor and
        /// OnDeleteTab recreate a "MeldeRex" tab when the list would be empty, so it is normally
        /// non-null. RefreshPluginGrid still returns early if it is null.
        /// </summary>
        private TabConfig _currentTab;
        /// <summary>
        /// Its rows are PluginItemView snapshots rebuilt on every refresh. A refresh therefore
        /// drops the selection unless the caller selects the plugin again, as MovePlugin does.
        /// </summary>
        private ListView _pluginGrid;
        private TextBlock _tabNameLabel;
        /// <summary>
        /// Set only by the tab operations and cleared only by a successful OnSave. Plugin
        /// operations save on their own and never touch it.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// May be null when the window is opened without a Revit application; in that case
        /// HideRibbonButton returns without doing anything.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Its ItemsSource is the _config.Tabs list itself. DisplayMemberPath shows each tab's
        /// DisplayName.
        /// </summary>
        private ListBox _tabListBox;
        private static readonly Brush SessionTempBrush = new SolidColorBrush(Color.FromRgb(0xD8, 0x6A, 0x00)); // 橙：临时启用指向
        private static readonly Brush SessionNewBrush = new SolidColorBrush(Color.FromRgb(0x1B, 0x6D, 0xC4));  // 蓝：新级联
        // zip 临时解压目录：导入/更新结束后尽力清理
        private readonly List<string> _zipDirs = new List<string>();

        /// <summary>
        /// The steps run in a required order. _currentTab must be set before CreateRightPanel reads
        /// _currentTab.Name for its header. RefreshAll runs last because it needs _tabListBox and
        /// _pluginGrid, which the two panel builders create.
        /// </summary>
        public HubWindow(UIApplication uiApp = null)
        {
            _uiApp = uiApp;
            _config = PluginConfig.Load();
            // PendingCleanup holds paths that an earlier removal could not delete. The warning
            // appears every time the window opens until the list is emptied elsewhere.
            if (_config.PendingCleanup.Count > 0)
            {
                // At most ten paths are listed. For example, 13 entries show ten lines and then a
                // line giving the total of 13.
                var msg = string.Join("\n", _config.PendingCleanup.Take(10));
                if (_config.PendingCleanup.Count > 10) msg += $"\n... 等共 {_config.PendingCleanup.Count} 项";
                MessageBox.Show(
                    "以下文件之前未能自动清理（被 Revit 占用）：\n\n" + msg +
                    "\n\n请关闭 Revit 后手动删除（路径详见帮助）。\n如未找到路径，可先删除插件 → 重启 Revit → 添加新插件 → 再重启 Revit 即可。",
                    "清理提醒", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // An empty or new config gets a default "MeldeRex" tab, so that Tabs[0] on the next
            // line always exists.
            if (_config.Tabs.Count == 0)
                _config.Tabs.Add(new TabConfig { Name = "MeldeRex" });
            _currentTab = _config.Tabs[0];

            Width = 900; Height = 580;
            Title = "MeldeRex 插件管理";
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Topmost keeps the manager above the Revit main window while it is open.
            Topmost = true;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            // The third column takes all remaining width. The splitter in the narrow middle column
            // lets the user resize the 160-pixel tab list.
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            var leftPanel = CreateLeftPanel();
            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            var splitter = new GridSplitter
            {
                Width = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Colors.LightGray)
            };
            Grid.SetColumn(splitter, 1);
            grid.Children.Add(splitter);

            var rightPanel = CreateRightPanel();
            Grid.SetColumn(rightPanel, 2);
            grid.Children.Add(rightPanel);

            Content = grid;
            RefreshAll();
        }

        // ── Left Panel ──────────────────────────────────────────

        private StackPanel CreateLeftPanel()
        {
            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = "Ribbon 标签页",
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // The fixed height leaves room below the list for the four tab buttons.
            _tabListBox = new ListBox
            {
                Height = 320,
                DisplayMemberPath = "DisplayName",
                BorderThickness = new Thickness(0)
            };
            // Switching tabs updates the header label and rebuilds the grid. When RefreshAll
            // resets ItemsSource, the selection becomes null for a moment; the type check ignores
            // that event.
            _tabListBox.SelectionChanged += (_, __) =>
            {
                if (_tabListBox.SelectedItem is TabConfig tab)
                {
                    _currentTab = tab;
                    if (_tabNameLabel != null) _tabNameLabel.Text = tab.Name;
                    RefreshPluginGrid();
                }
            };
            var tabListBorder = new Border
            {
                Child = _tabListBox,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
                ClipToBounds = true
            };
            panel.Children.Add(tabListBorder);

            // The side buttons pass null for bg, so they get the grey template; only the save
            // button is drawn green.
            panel.Children.Add(MakeSideBtn("✎ 重命名标签页", OnRenameTab, null, new Thickness(0, 10, 0, 0)));
            panel.Children.Add(MakeSideBtn("+ 新增标签页", OnNewTab, null, new Thickness(0, 6, 0, 0)));
            panel.Children.Add(MakeSideBtn("✕ 删除标签页", OnDeleteTab, null, new Thickness(0, 6, 0, 0)));
            // This is the only control that writes pending tab edits. The plugin controls save on
            // their own.
            panel.Children.Add(MakeSideBtn("💾 保存标签设置", OnSave, Colors.Green, new Thickness(0, 10, 0, 0)));

            return panel;
        }

        // ── Right Panel ─────────────────────────────────────────

        private Grid CreateRightPanel()
        {
            var grid = new Grid();
            // Four rows: the header, the plugin grid (which takes the leftover height), the two
            // add buttons and the bottom action bar.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            header.Children.Add(new TextBlock { Text = "当前标签页：", FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            var headerLabel = new TextBlock { Text = _currentTab.Name, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.DodgerBlue), VerticalAlignment = VerticalAlignment.Center };
            _tabNameLabel = headerLabel;
            header.Children.Add(headerLabel);
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // The grid is built before the borders and bars because the cell handlers call methods
            // that read _pluginGrid.
            _pluginGrid = CreatePluginGrid();
            var pluginBorder = new Border
            {
                Child = _pluginGrid,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
                ClipToBounds = true
            };
            Grid.SetRow(pluginBorder, 1);
            grid.Children.Add(pluginBorder);

            // The two add buttons share the width equally, with an 8-pixel gap column between
            // them.
            var addBar = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            addBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            addBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            addBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The blue background makes CreateButtonTemplate switch the text to white.
            var addBtn = MakeBtn("＋ 添加新插件", OnAddNew, Color.FromRgb(0, 120, 212));
            addBtn.Height = 36; addBtn.FontSize = 13; addBtn.FontWeight = FontWeights.Bold;
            addBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(addBtn, 0); addBar.Children.Add(addBtn);
            var addExistBtn = MakeBtn("＋ 添加已有插件", OnAddExisting, Color.FromRgb(0, 120, 212));
            addExistBtn.Height = 36; addExistBtn.FontSize = 13; addExistBtn.FontWeight = FontWeights.Bold;
            addExistBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(addExistBtn, 2); addBar.Children.Add(addExistBtn);
            Grid.SetRow(addBar, 2);
            grid.Children.Add(addBar);

            var bottom = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Columns 0, 2, 4 and 6 hold the four main buttons with 8-pixel gaps between them.
            // Column 7 is an empty star-sized spacer, which pushes the directory button in the
            // Auto column 8 to the right edge.
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The bottom buttons act on the selected grid row through GetSelectedPlugin. Each
            // shows a warning instead when no row is selected.
            var renameBtn = MakeBtn("更改别名", OnRename, null);
            Grid.SetColumn(renameBtn, 0);
            bottom.Children.Add(renameBtn);

            var iconBtn = MakeBtn("更改图标", OnChangeIcon, null);
            Grid.SetColumn(iconBtn, 2);
            bottom.Children.Add(iconBtn);

            var updateBtn = MakeBtn("更新插件", OnUpdatePlugin, null);
            Grid.SetColumn(updateBtn, 4);
            bottom.Children.Add(updateBtn);

            var removeBtn = MakeBtn("删除插件", OnRemove, null);
            Grid.SetColumn(removeBtn, 6);
            bottom.Children.Add(removeBtn);

            // OnOpenPluginDir opens the shared plugins folder, not the selected plugin's own
            // folder.
            var openDirBtn = MakeBtn("查看目录", OnOpenPluginDir, null);
            Grid.SetColumn(openDirBtn, 8);
            bottom.Children.Add(openDirBtn);

            Grid.SetRow(bottom, 3);
            grid.Children.Add(bottom);

            return grid;
        }

        // ── Plugin DataGrid (ListView) ──────────────────────────

        private ListView CreatePluginGrid()
        {
            // A ListView with a GridView stands in for a data grid. All cells are templates bound
            // to PluginItemView properties.
            var lv = new ListView { BorderThickness = new Thickness(0) };
            var gridView = new GridView();

            // Plain text columns are read-only. Of these, only the alias column is given a click
            // handler.
            gridView.Columns.Add(MakeTextColumn("序号", 30, "SeqText", Colors.Gray));
            // The lambda ignores its plugin argument. OnRename reads the selection, which the cell
            // handler in MakeTextColumn sets with SelectByPlugin just before calling it.
            gridView.Columns.Add(MakeTextColumn("别名", 70, "Alias", Colors.DodgerBlue, p => OnRename()));
            gridView.Columns.Add(MakeTextColumn("原名", 70, "Name", Colors.Black));
            gridView.Columns.Add(MakeTextColumn("类名", 110, "ClassName", Colors.Black));
            gridView.Columns.Add(MakeTextColumn("原始路径", 100, "OriginalDllPath", Colors.Black));
            gridView.Columns.Add(MakeTextColumn("复制", 55, "CopyStatus", Colors.Black));

            // The status cell acts as a toggle: clicking the text switches the plugin on or off.
            var statusCol = new GridViewColumn { Header = "状态", Width = 50 };
            var statusTemplate = new DataTemplate(typeof(PluginItemView));
            var statusFactory = new FrameworkElementFactory(typeof(TextBlock));
            statusFactory.SetBinding(TextBlock.TextProperty, new Binding("StatusText"));
            statusFactory.SetValue(CursorProperty, Cursors.Hand);
            statusFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            // The handler finds its row through the TextBlock's DataContext, which the ListView
            // sets to the row's PluginItemView.
            statusFactory.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, _) =>
            {
                if (((FrameworkElement)s).DataContext is PluginItemView row && row.Plugin != null)
                {
                    // The change is saved immediately and does not mark the window dirty, so the
                    // tab save button is not needed for it.
                    row.Plugin.Enabled = !row.Plugin.Enabled;
                    // UpdatedAt uses the round-trip "o" format, the same format every other plugin
                    // edit in this window uses.
                    row.Plugin.UpdatedAt = DateTime.Now.ToString("o");
                    PluginConfig.Save(_config);
                    // PluginItemView holds copied text, so the grid must be rebuilt for "启用"/"禁用"
                    // to change.
                    RefreshPluginGrid();
                }
            }));
            statusTemplate.VisualTree = statusFactory;
            statusCol.CellTemplate = statusTemplate;
            gridView.Columns.Add(statusCol);

            // Shows whether the plugin is the current temporary-enable target (orange) or only
            // queued (blue). The text and brush come from SessionTextFor and SessionBrushFor.
            var sessionCol = new GridViewColumn { Header = "本次会话", Width = 68 };
            var sessionTemplate = new DataTemplate(typeof(PluginItemView));
            var sessionFactory = new FrameworkElementFactory(typeof(TextBlock));
            sessionFactory.SetBinding(TextBlock.TextProperty, new Binding("SessionText"));
            sessionFactory.SetBinding(TextBlock.ForegroundProperty, new Binding("SessionBrush"));
            sessionFactory.SetValue(TextBlock.FontSizeProperty, 11.0);
            sessionFactory.SetValue(CursorProperty, Cursors.Hand);
            sessionFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            sessionFactory.SetValue(ToolTipProperty, "橙色=临时启用指向，点击别的「待重启」插件可切换；蓝色=本次新增/更新，重启 Revit 后自动上 Ribbon");
            // Clicks do something only for plugins whose DLL path is in TempPlugins. Other rows
            // ignore the click.
            sessionFactory.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, _) =>
            {
                if (((FrameworkElement)s).DataContext is PluginItemView row && row.Plugin != null && InTempList(row.Plugin))
                {
                    // SetTempTarget moves the entry to the end of the queue and makes it the
                    // single current target, so the row turns orange after the refresh.
                    SetTempTarget(row.Plugin);
                    PluginConfig.Save(_config);
                    RefreshPluginGrid();
                }
            }));
            sessionTemplate.VisualTree = sessionFactory;
            sessionCol.CellTemplate = sessionTemplate;
            gridView.Columns.Add(sessionCol);

            // The image comes from IconPool.Get(IconKey), resolved while the rows are built.
            var iconCol = new GridViewColumn { Header = "图标", Width = 36 };
            var iconTemplate = new DataTemplate(typeof(PluginItemView));
            var iconFactory = new FrameworkElementFactory(typeof(Image));
            iconFactory.SetBinding(Image.SourceProperty, new Binding("IconSource"));
            iconFactory.SetValue(Image.WidthProperty, 20.0);
            iconFactory.SetValue(Image.HeightProperty, 20.0);
            iconFactory.SetValue(CursorProperty, Cursors.Hand);
            // Clicking the icon selects the row first, because OnChangeIcon works only from the
            // grid selection.
            iconFactory.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, _) =>
            {
                if (((FrameworkElement)s).DataContext is PluginItemView row && row.Plugin != null)
                {
                    SelectByPlugin(row.Plugin);
                    OnChangeIcon();
                }
            }));
            iconTemplate.VisualTree = iconFactory;
            iconCol.CellTemplate = iconTemplate;
            gridView.Columns.Add(iconCol);

            // ↑/↓ 排序列：每行两个按钮，点击时先选中该行再移动
            var moveCol = new GridViewColumn { Header = "", Width = 54 };
            // Each row gets its own up and down buttons. Both select their row before moving it,
            // because OnMoveUp and OnMoveDown read the selection.
            var moveTemplate = new DataTemplate(typeof(PluginItemView));
            var movePanel = new FrameworkElementFactory(typeof(StackPanel));
            movePanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var upFactory = new FrameworkElementFactory(typeof(Button));
            upFactory.SetValue(ContentControl.ContentProperty, "↑");
            upFactory.SetValue(Control.FontSizeProperty, 10.0);
            upFactory.SetValue(WidthProperty, 20.0);
            upFactory.SetValue(HeightProperty, 20.0);
            upFactory.SetValue(Control.PaddingProperty, new Thickness(0));
            // The Click handler resolves the row from the button's DataContext, just as the
            // text-cell handlers do.
            upFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, _) =>
            {
                if (((FrameworkElement)s).DataContext is PluginItemView row && row.Plugin != null)
                {
                    SelectByPlugin(row.Plugin);
                    OnMoveUp();
                }
            }));
            movePanel.AppendChild(upFactory);
            var downFactory = new FrameworkElementFactory(typeof(Button));
            downFactory.SetValue(ContentControl.ContentProperty, "↓");
            downFactory.SetValue(Control.FontSizeProperty, 10.0);
            downFactory.SetValue(WidthProperty, 20.0);
            downFactory.SetValue(HeightProperty, 20.0);
            downFactory.SetValue(Control.PaddingProperty, new Thickness(0));
            downFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, _) =>
            {
                if (((FrameworkElement)s).DataContext is PluginItemView row && row.Plugin != null)
                {
                    SelectByPlugin(row.Plugin);
                    OnMoveDown();
                }
            }));
            movePanel.AppendChild(downFactory);
            moveTemplate.VisualTree = movePanel;
            moveCol.CellTemplate = moveTemplate;
            gridView.Columns.Add(moveCol);

            // The export button works the same way: it selects the row, then runs OnExportAddin on
            // that selection.
            var exportCol = new GridViewColumn { Header = "", Width = 50 };
            var exportTemplate = new DataTemplate(typeof(PluginItemView));
            var exportFactory = new FrameworkElementFactory(typeof(Button));
            exportFactory.SetValue(ContentControl.ContentProperty, "导出");
            exportFactory.SetValue(Control.FontSizeProperty, 10.0);
            exportFactory.SetValue(HeightProperty, 22.0);
            exportFactory.SetValue(Control.PaddingProperty, new Thickness(4, 0, 4, 0));
            exportFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, _) =>
            {
                if (((FrameworkElement)s).DataContext is PluginItemView row && row.Plugin != null)
                {
                    SelectByPlugin(row.Plugin);
                    OnExportAddin();
                }
            }));
            exportTemplate.VisualTree = exportFactory;
            exportCol.CellTemplate = exportTemplate;
            gridView.Columns.Add(exportCol);

            // The GridView columns, in the order added, define the full layout of the list.
            lv.View = gridView;
            return lv;
        }

        /// <summary>
        /// Builds a bound TextBlock column. When onClick is given, the handler selects the clicked
        /// row and then passes its PluginInfo to the action.
        /// </summary>
        private GridViewColumn MakeTextColumn(string header, double width, string prop, Color fg, Action<PluginInfo> onClick = null)
        {
            var col = new GridViewColumn { Header = header, Width = width };
            var dt = new DataTemplate(typeof(PluginItemView));
            var tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.SetBinding(TextBlock.TextProperty, new Binding(prop));
            tb.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(fg));
            if (onClick != null)
            {
                tb.SetValue(CursorProperty, Cursors.Hand);
                // The tooltip text is fixed to the alias-editing hint, which fits the only caller
                // that passes onClick.
                tb.SetValue(ToolTipProperty, "点击修改别名");
                tb.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, _) =>
                {
                    if (((FrameworkElement)s).DataContext is PluginItemView row && row.Plugin != null)
                    {
                        SelectByPlugin(row.Plugin);
                        onClick(row.Plugin);
                    }
                }));
            }
            dt.VisualTree = tb;
            col.CellTemplate = dt;
            return col;
        }

        // ── Shared helpers ──────────────────────────────────────

        private void MarkDirty()
        {
            // Returning early skips a title rewrite when the window is already marked dirty.
            if (_isDirty) return;
            _isDirty = true;
            UpdateTitle();
        }

        /// <summary>
        /// Called only after a successful save, so a failed save keeps the asterisk in the title.
        /// </summary>
        private void ClearDirty()
        {
            _isDirty = false;
            UpdateTitle();
        }

        private void UpdateTitle()
        {
            // The trailing asterisk is the only visible sign that tab edits are not yet saved.
            Title = _isDirty ? "MeldeRex 插件管理 *" : "MeldeRex 插件管理";
        }

        /// <summary>
        /// Rebuilds both the tab list and the plugin grid from _config. Tab operations use it after
        /// changing the tab list; plugin operations use it after changes that can touch other tabs.
        /// </summary>
        private void RefreshAll()
        {
            // Clearing ItemsSource and setting the same list again forces the ListBox to re-read
            // it. List<T> raises no change notifications, so added or renamed tabs would not show
            // otherwise.
            _tabListBox.ItemsSource = null;
            _tabListBox.ItemsSource = _config.Tabs;
            // If _currentTab is no longer in Tabs, idx is -1 and no tab is selected.
            var idx = _config.Tabs.IndexOf(_currentTab);
            if (idx >= 0) _tabListBox.SelectedIndex = idx;
            // The label is set directly as well, because reselecting the same index may not raise
            // SelectionChanged.
            if (_tabNameLabel != null) _tabNameLabel.Text = _currentTab?.Name ?? "";
            RefreshPluginGrid();
        }

        /// <summary>
        /// Builds a fresh list of view rows for the current tab, in PluginIds order.
        /// </summary>
        private void RefreshPluginGrid()
        {
            if (_currentTab == null) return;

            // Ids that no longer resolve to a plugin are dropped before numbering, so the sequence
            // numbers stay contiguous. For example, ids [a, x, b] with x missing give rows 1 and
            // 2. The path column falls back to DllPath when no original path is recorded.
            // CopyStatus reads "已复制" only when an original path exists and differs from DllPath.
            var items = _currentTab.PluginIds
                .Select(id => PluginConfig.FindPlugin(_config, id))
                .Where(p => p != null)
                .Select((p, i) => new PluginItemView
                {
                    SeqText = (i + 1).ToString(),
                    Name = p.Name,
                    Alias = string.IsNullOrWhiteSpace(p.Alias) ? "" : p.Alias,
                    ClassName = p.ClassName,
                    OriginalDllPath = string.IsNullOrWhiteSpace(p.OriginalDllPath) ? p.DllPath : p.OriginalDllPath,
                    CopyStatus = !string.IsNullOrWhiteSpace(p.OriginalDllPath) && p.OriginalDllPath != p.DllPath ? "已复制" : "—",
                    StatusText = p.Enabled ? "启用" : "禁用",
                    IconSource = IconPool.Get(p.IconKey),
                    Plugin = p,
                    SessionText = SessionTextFor(p),
                    SessionBrush = SessionBrushFor(p)
                })
                .ToList();

            // Setting ItemsSource to a new list replaces every row and clears the selection.
            _pluginGrid.ItemsSource = items;
        }

        /// <summary>
        /// Queue entries are matched by DLL path, not by plugin Id. After an update changes
        /// DllPath, an old entry with the previous path no longer matches this plugin.
        /// </summary>
        private bool InTempList(PluginInfo p)
            => _config.TempPlugins != null && _config.TempPlugins.Any(t => t != null && t.Dll == p.DllPath);

        /// <summary>
        /// Returns the label for the session column; an empty string leaves the cell blank.
        /// </summary>
        private string SessionTextFor(PluginInfo p)
        {
            // Being the current target takes priority over being queued. A plugin that is both
            // shows the temporary-enable label.
            if (!string.IsNullOrEmpty(_config.TempPluginDll) && _config.TempPluginDll == p.DllPath) return "⚡临时启用";
            if (InTempList(p)) return "🆕待重启";
            return "";
        }

        /// <summary>
        /// Uses the same two checks in the same order as SessionTextFor, so text and colour always
        /// agree.
        /// </summary>
        private Brush SessionBrushFor(PluginInfo p)
        {
            if (!string.IsNullOrEmpty(_config.TempPluginDll) && _config.TempPluginDll == p.DllPath) return SessionTempBrush;
            if (InTempList(p)) return SessionNewBrush;
            return Brushes.Transparent;
        }

        /// <summary>
        /// Matches rows by PluginInfo reference, stops at the first match and scrolls it into view.
        /// Nothing is selected if the plugin is not in the current grid.
        /// </summary>
        private void SelectByPlugin(PluginInfo p)
        {
            foreach (var item in _pluginGrid.Items)
            {
                if (item is PluginItemView row && row.Plugin == p)
                {
                    _pluginGrid.SelectedItem = item;
                    _pluginGrid.ScrollIntoView(item);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns null when no row is selected. Every plugin action checks for that before
        /// continuing.
        /// </summary>
        private PluginInfo GetSelectedPlugin()
        {
            if (_pluginGrid.SelectedItem is PluginItemView row)
                return row.Plugin;
            return null;
        }

        // ── Tab operations ──────────────────────────────────────

        private void OnNewTab()
        {
            // ShowInputDialog already trims the text and returns null for cancel or blank input,
            // so the check below covers both cases.
            var name = ShowInputDialog("新增标签页", "请输入标签页名称（如：建筑工具、结构工具、常用插件）：", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            // Names are compared exactly and case-sensitively, so "Tools" and "tools" can both
            // exist.
            if (_config.Tabs.Any(t => t.Name == name))
            {
                MessageBox.Show($"标签页 \"{name}\" 已存在。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var tab = new TabConfig { Name = name };
            _config.Tabs.Add(tab);
            _currentTab = tab;
            MarkDirty();
            RefreshAll();
        }

        /// <summary>
        /// The new name stays unsaved until OnSave, apart from any plugin operation that saves the
        /// config first.
        /// </summary>
        private void OnRenameTab()
        {
            if (_currentTab == null) return;
            var newName = ShowInputDialog("重命名标签页", $"请输入标签页新名称：\n\n当前名称: {_currentTab.Name}", _currentTab.Name);
            if (string.IsNullOrWhiteSpace(newName)) return;
            // The current tab is excluded from the check, so entering its own name again is
            // accepted.
            if (_config.Tabs.Any(t => t != _currentTab && t.Name == newName))
            {
                MessageBox.Show($"标签页 \"{newName}\" 已存在。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _currentTab.Name = newName;
            MarkDirty();
            RefreshAll();
        }

        /// <summary>
        /// Removes only the tab entry. The plugins stay registered in _config.Plugins and on any
        /// other tab that lists them.
        /// </summary>
        private void OnDeleteTab()
        {
            if (_currentTab == null) return;
            // The default tab is protected by its name. Renaming it to something else makes it
            // deletable.
            if (_currentTab.Name == "MeldeRex")
            {
                MessageBox.Show("MeldeRex 是默认标签页，不能删除。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var result = MessageBox.Show($"确定要删除 \"{_currentTab.Name}\" 标签页吗？\n（不会删除插件 DLL）",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            _config.Tabs.Remove(_currentTab);
            // After deleting, the first remaining tab becomes current. If none remain, a fresh
            // "MeldeRex" tab is created so the grid always has a tab.
            _currentTab = _config.Tabs.Count > 0 ? _config.Tabs[0] : null;
            if (_currentTab == null)
            {
                _currentTab = new TabConfig { Name = "MeldeRex" };
                _config.Tabs.Add(_currentTab);
            }
            MarkDirty();
            RefreshAll();
        }

        // ── Plugin operations ───────────────────────────────────

        /// <summary>
        /// zip 压缩包解压为散装候选 DLL 列表；失败文件加进 errors（统一的错误报告）。
        /// 解压目录都挂进 _zipDirs（%TEMP% 下），结束后统一清理。
        /// </summary>
        private List<string> ExpandZipSelection(IEnumerable<string> files, List<string> errors)
        {
            // Non-zip paths pass through unchanged and in order. Each zip is replaced by every DLL
            // found at any depth inside it, including dependency libraries; the caller later sorts
            // these into plugins and dependencies.
            var result = new List<string>();
            foreach (var f in files)
            {
                // The extension check ignores case, so ".ZIP" files are unpacked too.
                if (!f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(f);
                    continue;
                }
                // A new GUID folder for each archive keeps archives with the same file names from
                // overwriting each other.
                string dir = Path.Combine(Path.GetTempPath(), "MeldeRexZip", Guid.NewGuid().ToString("N"));
                try
                {
                    // The folder is recorded before extraction, so a partly extracted one is
                    // cleaned up too. An archive with no DLL is reported as an error but does not
                    // throw.
                    _zipDirs.Add(dir);
                    ZipFile.ExtractToDirectory(f, dir);
                    // A zip with no DLL adds an error but nothing to the result, so the caller's
                    // loop simply skips it.
                    var dlls = Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories);
                    if (dlls.Length == 0) errors.Add(Path.GetFileName(f) + "（压缩包内没有 DLL）");
                    result.AddRange(dlls);
                }
                catch (Exception ex)
                {
                    errors.Add(Path.GetFileName(f) + "（解压失败：" + ex.Message + "）");
                }
            }
            return result;
        }

        /// <summary>
        /// Removes every folder listed in _zipDirs and then empties the list. Folders that cannot
        /// be deleted are not retried later.
        /// </summary>
        private void CleanupZipDirs()
        {
            // Deleting files one by one first means a single locked file does not stop the rest
            // from being removed.
            foreach (var dir in _zipDirs)
            {
                try
                {
                    // 递归删文件，失败不影响
                    foreach (var x in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        try { File.Delete(x); } catch { }
                    Directory.Delete(dir, true);
                }
                catch { }
            }
            // The list is cleared even when deletions fail, so the next operation starts with an
            // empty list.
            _zipDirs.Clear();
        }

        /// <summary>
        /// The import has two passes. First every selected DLL, including those unpacked from zips,
        /// is loaded and sorted into one command, several commands, none, or a load error. Then
        /// each plugin is registered: single-command DLLs directly and multi-command DLLs through a
        /// picker. A summary message follows, and finally the zip folders are cleared.
        /// </summary>
        private void OnAddNew()
        {
            if (_currentTab == null) return;

            var ofd = new OpenFileDialog
            {
                Title = "选择插件 DLL 或 Zip 压缩包（可多选）",
                Filter = "插件文件|*.dll;*.zip|DLL 文件|*.dll|Zip 压缩包|*.zip",
                Multiselect = true
            };
            // Cancelling the file dialog leaves config and temp folders untouched.
            if (ofd.ShowDialog() != true) return;

            // 候选 DLL 路径；两步流程：遍历枚举类名 → 无歧义则秒加，多个则弹窗选
            var noManifestNames = new List<string>();
            var errors = new List<string>();

            // Zip errors are collected first, so the errorDlls list below starts with them.
            var expandedFiles = ExpandZipSelection(ofd.FileNames, errors);

            // Holds the (DLL, class) pairs that were registered. Its Count is the success number
            // in the final message.
            var registeredPlugins = new List<(string dll, string className)>();
            // Multi-command DLLs wait here so that every picker dialog appears after the automatic
            // registrations.
            var pickerQueue = new List<(string dll, List<string> classNames)>();
            var noCommandDlls = new List<string>();
            // A copy of the zip errors, so that load failures can be appended without changing the
            // original list.
            var errorDlls = new List<string>(errors);

            foreach (var dll in expandedFiles)
            {
                try
                {
                    // Only public, concrete classes assignable to IExternalCommand count as
                    // commands. They are sorted by full name so the picker order is stable.
                    var cmdType = typeof(IExternalCommand);
                    Assembly asm = Assembly.LoadFrom(dll);
                    var commands = asm.GetExportedTypes()
                        .Where(t => t.IsClass && !t.IsAbstract && cmdType.IsAssignableFrom(t))
                        .Select(t => t.FullName).OrderBy(n => n).ToList();

                    // Exactly one command is registered without asking. Two or more go to the
                    // picker. Zero is treated as a dependency library and counted as skipped, not
                    // as an error.
                    if (commands.Count == 1)
                        registeredPlugins.Add((dll, commands[0]));
                    else if (commands.Count > 1)
                        pickerQueue.Add((dll, commands));
                    else
                        noCommandDlls.Add(Path.GetFileName(dll));
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    // For ReflectionTypeLoadException, up to three non-null loader messages are
                    // added after the general message, one per line.
                    if (ex is ReflectionTypeLoadException rtle)
                    {
                        var inner = rtle.LoaderExceptions?.Where(le => le != null).Select(le => le.Message).Take(3);
                        if (inner != null && inner.Any()) msg += "\n" + string.Join("\n", inner);
                    }
                    errorDlls.Add(Path.GetFileName(dll) + " — " + msg);
                }
            }

            // Registration starts only after all DLLs were inspected, so one bad file cannot
            // interrupt the others.
            foreach (var (dll, className) in registeredPlugins)
            {
                if (!RegisterPlugin(dll, className))
                    noManifestNames.Add(className.Contains('.') ? className.Substring(className.LastIndexOf('.') + 1) : className);
            }

            // Each multi-command DLL opens its own modal picker, owned by this window.
            foreach (var (dll, classNames) in pickerQueue)
            {
                var picker = new ClassPickerDialog(classNames, Path.GetFileName(dll));
                picker.Owner = this;
                picker.ShowDialog();
                // A null SelectedClass means the user closed the picker without choosing. That DLL
                // is then reported with the skipped items.
                if (picker.SelectedClass != null)
                {
                    // For picked classes, a missing manifest is reported by the DLL file name
                    // instead of the class short name.
                    if (!RegisterPlugin(dll, picker.SelectedClass))
                        noManifestNames.Add(Path.GetFileNameWithoutExtension(dll));
                    // Added only so the success count includes plugins registered through the
                    // picker.
                    registeredPlugins.Add((dll, picker.SelectedClass));
                }
                else
                    noCommandDlls.Add(Path.GetFileName(dll) + "（多类未选择）");
            }

            // Each category adds one paragraph to the summary, and only when it is non-empty.
            var outMsgs = new List<string>();

            if (noCommandDlls.Count > 0)
                outMsgs.Add($"跳过 {noCommandDlls.Count} 个非插件依赖项");
            if (errorDlls.Count > 0)
                outMsgs.Add($"失败 {errorDlls.Count} 个：\n" + string.Join("\n", errorDlls));
            if (noManifestNames.Count > 0)
                outMsgs.Add("以下插件未提供 manifest.json，显示名暂用类名推导，悬停无功能描述：\n" + string.Join("、", noManifestNames) +
                    "\n（按《MeldeRex插件开发推荐标准》在 DLL 旁补一个 manifest.json 再重新导入，即可自动获得显示名和悬停描述）");

            // The success count includes every registered plugin, with or without a manifest.
            var finalMsg = $"成功导入 {registeredPlugins.Count} 个插件。\n\n点击 Ribbon 上的「临时启用」按钮即可立即运行新添加的插件，无需重启 Revit！";
            if (outMsgs.Count > 0) finalMsg += "\n\n" + string.Join("\n", outMsgs);
            MessageBox.Show(finalMsg, "导入完成", MessageBoxButton.OK, MessageBoxImage.Information);
            // The cleanup runs after the message is closed. RegisterPlugin has already removed
            // from _zipDirs any folder whose DLL had to stay in place.
            CleanupZipDirs();
            RefreshAll();
        }

        /// <summary>
        /// Builds a PluginInfo from the manifest (or from fallbacks), copies the DLL and its
        /// sibling DLLs into the plugin's working folder, and appends it to _config.Plugins and the
        /// current tab. It then makes the plugin the temp target and saves. It returns true only
        /// when a manifest was read.
        /// </summary>
        private bool RegisterPlugin(string dllPath, string className)
        {
            // Fallback display name: the class name after its last dot. For example,
            // "Tools.Walls.Cmd" gives "Cmd".
            var fallbackBase = className.Contains('.') ? className.Substring(className.LastIndexOf('.') + 1) : className;
            var icon = PickRandomIcon();
            var manifest = ManifestReader.Read(dllPath);
            // tooltip 图：manifest 的可选字段，相对 DLL 目录解析，文件真实存在才记入路径
            string tooltipImage = "";
            // Only a non-blank tooltip image value is considered.
            if (manifest?.TooltipImage != null && !string.IsNullOrWhiteSpace(manifest.TooltipImage))
            {
                // The image path is resolved relative to the folder of the source DLL, not the
                // working copy.
                string candidate = Path.Combine(Path.GetDirectoryName(dllPath) ?? "", manifest.TooltipImage.Trim());
                if (File.Exists(candidate)) tooltipImage = candidate;
            }
            // manifest 版本优先；null/缺失则回退 DLL 内嵌的文件版本（FileVersion）；
            // manifest 的版本值 trim 后若为空同样回退 DLL 内嵌
            string version = string.IsNullOrWhiteSpace(manifest?.Version)
                ? (ManifestReader.GetEmbeddedVersion(dllPath) ?? "")
                : manifest.Version.Trim();
            // Both IconKey and OriginalIconKey get the random key, so the icon picker can later
            // offer the first icon again.
            var plugin = new PluginInfo
            {
                Name = string.IsNullOrWhiteSpace(manifest?.Name) ? fallbackBase : manifest.Name.Trim(),
                Alias = Path.GetFileNameWithoutExtension(dllPath),
                DllPath = dllPath,
                OriginalDllPath = dllPath,
                ClassName = className,
                Version = version,
                Description = ManifestReader.GetDescription(manifest),
                TooltipImage = tooltipImage,
                IconKey = icon,
                OriginalIconKey = icon,
                Source = "manual",
                Enabled = true
            };
            // 复制 DLL 到插件工作目录（每个插件独立文件夹，不覆盖）
            try
            {
                // plugin.Id is read here, before the plugin is added to the config. The working
                // folder is keyed by it.
                plugin.DllPath = PluginConfig.CopyToWorkingDir(dllPath, plugin.Id);
                // 同目录依赖 DLL 一并复制（已存在则跳过，不覆盖）
                var srcDir = Path.GetDirectoryName(dllPath);
                // Dependencies go into the same folder as the copied main DLL.
                var destDir = Path.GetDirectoryName(plugin.DllPath);
                // Only DLLs directly in the source folder are copied, not subfolders. Files
                // already in the working folder are kept.
                foreach (var dep in Directory.GetFiles(srcDir, "*.dll"))
                {
                    // The path comparison ignores case, so the main DLL is not copied a second
                    // time as a dependency.
                    if (string.Equals(dep, dllPath, StringComparison.OrdinalIgnoreCase)) continue;
                    var destDep = Path.Combine(destDir, Path.GetFileName(dep));
                    if (!File.Exists(destDep)) File.Copy(dep, destDep, false);
                }
            }
            catch
            {
                // If copying fails, the plugin keeps pointing at the file the user picked.
                plugin.DllPath = dllPath;
                // A DLL from a zip then stays in its temp folder, so that folder is kept out of
                // the clean-up.
                _zipDirs.RemoveAll(d => dllPath.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }
            // The plugin is added to the current tab only; other tabs get it through "add
            // existing".
            _config.Plugins.Add(plugin);
            _currentTab.PluginIds.Add(plugin.Id);
            // Each newly registered plugin becomes the current temp target. After a multi-file
            // import, the last one registered is the current target.
            SetTempTarget(plugin);
            PluginConfig.Save(_config);
            // The result depends only on whether a manifest was found, not on whether the copy
            // succeeded.
            return manifest != null;
        }

        /// <summary>
        /// Records the plugin both in the TempPlugins queue and in the three single-target fields.
        /// For example, with queue [A, B], calling it for A gives [B, A] and makes A the current
        /// target. The name is the alias when set, otherwise the plugin name.
        /// </summary>
        private void SetTempTarget(PluginInfo p)
        {
            var name = string.IsNullOrWhiteSpace(p.Alias) ? p.Name : p.Alias;
            // 级联队列：更新→再更新会覆盖触发 DLL；已有条目剔除后重新追加到末尾（最近优先）
            if (_config.TempPlugins == null) _config.TempPlugins = new List<TempPluginEntry>();
            // Entries are matched by DllPath, so a plugin whose path has changed gets a new entry
            // instead of replacing its old one.
            _config.TempPlugins.RemoveAll(t => t != null && t.Dll == p.DllPath);
            _config.TempPlugins.Add(new TempPluginEntry { Dll = p.DllPath, Class = p.ClassName, Name = name });
            // These three fields always describe the entry that was just appended to the end of
            // the queue.
            _config.TempPluginDll = p.DllPath;
            _config.TempPluginClass = p.ClassName;
            _config.TempPluginName = name;
        }

        /// <summary>
        /// Picks a random icon key that no registered plugin uses. When every selectable key is
        /// taken, or anything throws, it returns the default key.
        /// </summary>
        private string PickRandomIcon()
        {
            try
            {
                // 返回未被现有插件使用的图标 key；库用完时兜底原榔头 key。
                var used = new HashSet<string>(
                    _config.Plugins.Where(x => !string.IsNullOrWhiteSpace(x.IconKey)).Select(x => x.IconKey));
                // Keys already in use are removed. For example, with 6 selectable keys and 6 in
                // use, the list is empty.
                var unused = IconPool.AllSelectable.Where(k => !used.Contains(k)).ToList();
                // A new Random is created on each call, because the method runs once per
                // registration.
                return unused.Count == 0 ? IconPool.DefaultIconKey : unused[new Random().Next(unused.Count)];
            }
            catch
            {
                return IconPool.DefaultIconKey;
            }
        }

        /// <summary>
        /// Returns the MD5 of the file as 32 lowercase hex characters with the dashes removed. It
        /// is only used to test whether two files have equal content.
        /// </summary>
        private static string ComputeFileHash(string path)
        {
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(path))
            {
                byte[] hash = md5.ComputeHash(fs);
                // BitConverter gives "AB-CD-…"; removing dashes and lowercasing gives one form
                // that can be compared as a string.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Adds an already-registered plugin to the current tab without copying anything. It then
        /// queues that plugin as the temp target and saves.
        /// </summary>
        private void OnAddExisting()
        {
            if (_currentTab == null) return;

            // 已存在于当前标签页的插件 ID（需从候选列表中排除）
            var existingIds = new HashSet<string>(_currentTab.PluginIds);
            // The candidates come from every tab, minus those already listed on the current tab.
            var candidates = _config.Plugins
                .Where(p => !existingIds.Contains(p.Id))
                .ToList();

            if (candidates.Count == 0)
            {
                MessageBox.Show(
                    "所有已注册的插件都已经在此标签页中了。\n" +
                    "请先「添加新插件」注册更多插件。",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picker = new PluginPickerDialog(candidates);
            picker.Owner = this;
            picker.ShowDialog();

            // A null SelectedPlugin means the picker was closed without a choice; nothing changes.
            if (picker.SelectedPlugin != null)
            {
                // The Id is appended, so the plugin appears at the end of the tab's order.
                _currentTab.PluginIds.Add(picker.SelectedPlugin.Id);
                var added = picker.SelectedPlugin;
                SetTempTarget(added);
                PluginConfig.Save(_config);
                RefreshPluginGrid();
            }
        }

        /// <summary>
        /// Removes the selected plugin from every tab and from the plugin list. Builtin plugins
        /// also get a tombstone. Temp-enable state is cleared, the config is saved, the working
        /// folder is moved to the recycle bin, and the live ribbon button is hidden.
        /// </summary>
        private void OnRemove()
        {
            var plugin = GetSelectedPlugin();
            if (plugin == null)
            {
                MessageBox.Show("请先选中一个插件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var result = MessageBox.Show(
                $"确定删除「{plugin.Name}」吗？\n\n将从所有标签页和插件列表中删除，\n别名、图标等配置一并清除（不可恢复），\nDLL 副本移入回收站，原始路径不受影响。",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            // The plugin is taken off every tab, not just the current one, so no tab keeps an Id
            // that no longer resolves.
            foreach (var tab in _config.Tabs)
                tab.PluginIds.Remove(plugin.Id);
            // Removing the PluginInfo object loses its alias and icon; re-adding it later creates
            // a new entry.
            _config.Plugins.Remove(plugin);
            // 内置插件删除 = 墓碑
            if (plugin.Source == "builtin") PluginConfig.AddTombstone(plugin.Name);

            // 若该插件正被临时启用，一并清除
            if (_config.TempPlugins != null)
                _config.TempPlugins.RemoveAll(t => t != null && t.Dll == plugin.DllPath);
            // The single-target fields are cleared only when they point at this plugin. Another
            // current target is left alone.
            if (_config.TempPluginDll == plugin.DllPath)
            {
                _config.TempPluginDll = null;
                _config.TempPluginClass = null;
                _config.TempPluginName = null;
            }

            // The config is saved before the folder is moved. A failed move to the recycle bin is
            // ignored and leaves the config already updated. What the move queues
            // for clean-up is taken back into _config, so later saves keep it.
            PluginConfig.Save(_config);
            // 把工作目录搬进回收站（失败则静默忽略）
            try { PluginConfig.MovePluginToRecycleBin(plugin.Id); } catch { }
            // The in-memory PendingCleanup is replaced with the freshly loaded one, so the next
            // Save does not overwrite the entries the move added.
            _config.PendingCleanup = PluginConfig.Load().PendingCleanup;
            // 从 Ribbon 隐藏按钮（以插件 ID 寻址）
            HideRibbonButton(plugin.Id);

            // RefreshAll is used because the plugin may have disappeared from other tabs too.
            RefreshAll();
        }

        /// <summary>
        /// Looks for a ribbon item named "FP_" plus the plugin Id in the panels of each configured
        /// tab. It hides the first match and returns. It does nothing when no Revit application was
        /// given.
        /// </summary>
        private void HideRibbonButton(string pluginId)
        {
            if (_uiApp == null) return;
            try
            {
                // The button name is built only from the Id, so alias or name changes do not
                // affect the lookup.
                string btnName = "FP_" + pluginId;
                foreach (var tc in _config.Tabs)
                {
                    List<RibbonPanel> panels;
                    // A tab that has no panels in the running ribbon throws; that tab is skipped.
                    try { panels = _uiApp.GetRibbonPanels(tc.Name); }
                    catch { continue; }
                    foreach (var panel in panels)
                    {
                        foreach (var item in panel.GetItems())
                        {
                            // Hiding the button leaves it in the ribbon for this session; only its
                            // visibility changes.
                            if (item.Name == btnName) { item.Visible = false; return; }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The folder is created first, so Explorer always receives a path that exists.
        /// </summary>
        private void OnOpenPluginDir()
        {
            string dir = PluginConfig.PluginsDir;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            Process.Start("explorer.exe", dir);
        }

        /// <summary>
        /// Flips Enabled on the selected plugin and saves at once, the same way as clicking the
        /// status cell.
        /// </summary>
        private void OnToggle()
        {
            var plugin = GetSelectedPlugin();
            if (plugin == null)
            {
                MessageBox.Show("请先选中一个插件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            plugin.Enabled = !plugin.Enabled;
            plugin.UpdatedAt = DateTime.Now.ToString("o");
            PluginConfig.Save(_config);
            RefreshPluginGrid();
        }

        /// <summary>
        /// Changes the alias of the selected plugin and saves immediately. Cancel or blank input
        /// leaves the alias unchanged.
        /// </summary>
        private void OnRename()
        {
            var plugin = GetSelectedPlugin();
            if (plugin == null)
            {
                MessageBox.Show("请先选中一个插件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The input box starts with the current alias, or the plugin name when there is no
            // alias.
            var currentAlias = string.IsNullOrWhiteSpace(plugin.Alias) ? plugin.Name : plugin.Alias;
            var newAlias = ShowInputDialog("设置别名", $"请输入插件在 Ribbon 上的显示别名：\n\n原名: {plugin.Name}\n当前别名: {(string.IsNullOrWhiteSpace(plugin.Alias) ? "(无，使用原名)" : plugin.Alias)}", currentAlias);
            // ShowInputDialog returns null for blank input, so an alias cannot be cleared from
            // here.
            if (string.IsNullOrWhiteSpace(newAlias)) return;
            plugin.Alias = newAlias;
            plugin.UpdatedAt = DateTime.Now.ToString("o");
            PluginConfig.Save(_config);
            RefreshPluginGrid();
        }

        /// <summary>
        /// Opens the icon picker for the selected plugin and saves only when the dialog returns a
        /// key.
        /// </summary>
        private void OnChangeIcon()
        {
            var plugin = GetSelectedPlugin();
            if (plugin == null)
            {
                MessageBox.Show("请先选中一个插件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The plugin itself is left out of the used set, so its own current icon is not marked
            // as taken.
            var usedKeys = new HashSet<string>(
                _config.Plugins.Where(x => x != plugin && !string.IsNullOrWhiteSpace(x.IconKey)).Select(x => x.IconKey));
            var dialog = new IconPickerDialog(plugin.IconKey, plugin.OriginalIconKey, usedKeys);
            dialog.Owner = this;
            dialog.ShowDialog();
            // A null ResultKey means the dialog was closed without a choice.
            if (dialog.ResultKey != null)
            {
                plugin.IconKey = dialog.ResultKey;
                plugin.UpdatedAt = DateTime.Now.ToString("o");
                PluginConfig.Save(_config);
                RefreshPluginGrid();
            }
        }

        /// <summary>
        /// Moves the selected plugin one place earlier in the current tab; with no selection
        /// nothing happens.
        /// </summary>
        private void OnMoveUp()
        {
            var plugin = GetSelectedPlugin();
            if (plugin == null) return;
            MovePlugin(plugin, -1);
        }

        private void OnMoveDown()
        {
            var plugin = GetSelectedPlugin();
            if (plugin == null) return;
            MovePlugin(plugin, 1);
        }

        /// <summary>
        /// Swaps the plugin with its neighbour in the current tab's PluginIds, saves, then selects
        /// it again. For example, with [a, b, c], moving b up gives [b, a, c].
        /// </summary>
        private void MovePlugin(PluginInfo plugin, int direction)
        {
            List<string> ids = _currentTab.PluginIds;
            int idx = ids.IndexOf(plugin.Id);
            int newIdx = idx + direction;
            // Moves past either end are ignored. Moving c down in [a, b, c] gives newIdx 3, which
            // is not less than the count of 3, so nothing happens.
            if (newIdx < 0 || newIdx >= ids.Count) return;

            // Removing and then inserting at newIdx performs the swap, because only one position
            // changes.
            ids.RemoveAt(idx);
            ids.Insert(newIdx, plugin.Id);
            PluginConfig.Save(_config);
            RefreshPluginGrid();

            // The refresh rebuilt the rows, so the moved plugin is selected again. This lets
            // repeated clicks keep moving the same item.
            foreach (var item in _pluginGrid.Items)
            {
                if (item is PluginItemView row && row.Plugin == plugin)
                {
                    _pluginGrid.SelectedItem = item;
                    _pluginGrid.ScrollIntoView(item);
                    break;
                }
            }
        }

        /// <summary>
        /// Writes only pending tab edits. If nothing is dirty, it explains that plugin changes were
        /// already saved.
        /// </summary>
        private void OnSave()
        {
            if (!_isDirty)
            {
                MessageBox.Show("没有需要保存的标签设置。\n（插件操作已自动保存，无需手动保存）", "MeldeRex", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The dirty flag is cleared only when Save reports success, so a failed save can be
            // retried.
            bool ok = PluginConfig.Save(_config);
            if (ok)
            {
                ClearDirty();
                MessageBox.Show("标签设置已保存！\n重启 Revit 后生效。", "MeldeRex", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MessageBox.Show("保存失败，请检查文件权限。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Replaces the selected plugin's DLL. A zip must contain exactly one DLL with a command
        /// class. The new file is compared by MD5 with the current one, copied into the plugin's
        /// working folder (with a timestamped name if the old file is locked), and then the class
        /// name, description, tooltip image and version are refreshed from the new DLL. Finally the
        /// plugin is queued as the temp target and saved.
        /// </summary>
        private void OnUpdatePlugin()
        {
            var plugin = GetSelectedPlugin();
            if (plugin == null)
            {
                MessageBox.Show("请先选中一个插件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var ofd = new OpenFileDialog
            {
                Title = "选择新版本 DLL 或 Zip 压缩包 — " + plugin.Name,
                Filter = "插件文件|*.dll;*.zip|DLL 文件|*.dll|Zip 压缩包|*.zip"
            };
            if (ofd.ShowDialog() != true) return;

            // For a plain DLL this path is used as is; a zip replaces it below.
            var newDll = ofd.FileName;

            // zip 更新：解压 → 从解压目录找实现 IExternalCommand 的 DLL（多个则报错）
            if (ofd.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // The folder is listed before extraction, so a partly extracted archive is removed
                // by the cleanup calls too.
                string dir = Path.Combine(Path.GetTempPath(), "MeldeRexZip", Guid.NewGuid().ToString("N"));
                _zipDirs.Add(dir);
                try
                {
                    // If extraction fails, every listed zip folder is cleaned up before the error
                    // message.
                    ZipFile.ExtractToDirectory(ofd.FileName, dir);
                }
                catch (Exception ex)
                {
                    CleanupZipDirs();
                    MessageBox.Show("解压失败：\n" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Only DLLs for which OnlineCatalog.ScanCommandClass returns non-null count as
                // plugin DLLs. Dependency DLLs in the same archive are left out.
                var pluginDlls = Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories)
                    .Where(f => OnlineCatalog.ScanCommandClass(f) != null).ToList();
                // An archive with no command DLL ends the update with nothing changed.
                if (pluginDlls.Count == 0)
                {
                    CleanupZipDirs();
                    MessageBox.Show("压缩包内未找到插件 DLL（没有实现 IExternalCommand 的 DLL）。", "无法更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // More than one command DLL is treated as ambiguous and refused; the user must
                // pick a single DLL instead.
                if (pluginDlls.Count > 1)
                {
                    CleanupZipDirs();
                    MessageBox.Show($"压缩包内有 {pluginDlls.Count} 个插件 DLL，无法自动判断。\n请解压后单独选择要更新的 DLL。", "无法更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The DLL keeps its location inside the extraction folder, so its sibling
                // dependencies can be copied from there.
                newDll = pluginDlls[0];
            }

            // 更新校验：MD5 比对，内容相同直接提示无需更新（不写盘、不挂临时启用）
            try
            {
                // When the current file is missing, oldHash is empty and can never match, so the
                // update goes on. Any error while hashing is ignored and the update goes on too.
                string newHash = ComputeFileHash(newDll);
                string oldHash = File.Exists(plugin.DllPath) ? ComputeFileHash(plugin.DllPath) : "";
                if (newHash == oldHash)
                {
                    CleanupZipDirs();
                    MessageBox.Show("所选 DLL 与当前版本内容完全一致，无需更新。", "无需更新", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
            catch { }

            // The manifest is read next to the new DLL, inside the extraction folder for a zip.
            var manifest = ManifestReader.Read(newDll);
            // manifest 版本优先；null/缺失或 trim 后为空则回退 DLL 内嵌版本
            string versionStr = !string.IsNullOrWhiteSpace(manifest?.Version)
                ? manifest.Version.Trim()
                : ManifestReader.GetEmbeddedVersion(newDll);
            // 复制 DLL 到插件工作目录（每个插件独立文件夹）
            try
            {
                // The working folder is keyed by plugin Id, the same folder RegisterPlugin copied
                // into.
                var workDir = Path.Combine(PluginConfig.PluginsDir, plugin.Id);
                Directory.CreateDirectory(workDir);
                var fileName = Path.GetFileName(newDll);
                var destPath = Path.Combine(workDir, fileName);
                try
                {
                    // Copying over the existing file keeps the same file name when it is not
                    // locked.
                    File.Copy(newDll, destPath, true);
                }
                catch (IOException)
                {
                    // Revit 占用目标文件（加载过的 DLL 不能覆盖）→ 改用带时间戳的文件名
                    destPath = Path.Combine(workDir,
                        Path.GetFileNameWithoutExtension(fileName) + "_" +
                        DateTime.Now.ToString("yyyyMMdd_HHmmss") + Path.GetExtension(fileName));
                    // The fallback name adds an underscore and a yyyyMMdd_HHmmss stamp before the
                    // extension, so the locked old file stays beside the new one.
                    File.Copy(newDll, destPath, true);
                }
                // DllPath now points at the copy, possibly the timestamped one, and the queue
                // entry below uses that path.
                plugin.DllPath = destPath;
                // 同目录依赖 DLL 一并复制（覆盖旧版，确保依赖也是最新版）
                var srcDir = Path.GetDirectoryName(newDll);
                // Unlike RegisterPlugin, dependencies here overwrite existing copies, so they
                // match the new version.
                foreach (var dep in Directory.GetFiles(srcDir, "*.dll"))
                {
                    if (string.Equals(dep, newDll, StringComparison.OrdinalIgnoreCase)) continue;
                    var destDep = Path.Combine(workDir, Path.GetFileName(dep));
                    // A locked dependency is skipped silently, and the old copy of it stays in
                    // place.
                    try { File.Copy(dep, destDep, true); } catch { }
                }
            }
            catch (Exception ex)
            {
                // On failure the plugin runs from the picked path. A zip folder holding that file
                // is removed from _zipDirs so the cleanup does not delete it.
                MessageBox.Show("复制 DLL 到工作目录失败：\n" + ex.Message + "\n\n将使用原始路径。", "复制失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                plugin.DllPath = newDll;
                _zipDirs.RemoveAll(d => newDll.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            }
            // Records where the new DLL was picked from; for a zip, that is the path inside the
            // extraction folder.
            plugin.OriginalDllPath = newDll;
            plugin.UpdatedAt = DateTime.Now.ToString("o");

            try
            {
                var cmdType = typeof(IExternalCommand);
                // Loading from a byte array reads the whole file into memory instead of loading
                // from its path. The first class in alphabetical order becomes the class name.
                Assembly asm = Assembly.Load(File.ReadAllBytes(plugin.DllPath));
                var commands = asm.GetExportedTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && cmdType.IsAssignableFrom(t))
                    .Select(t => t.FullName).OrderBy(n => n).ToList();
                // When no command class is found or loading fails, the previous class name is
                // kept.
                if (commands.Count > 0) plugin.ClassName = commands[0];
            }
            catch { }

            var desc = ManifestReader.GetDescription(manifest);
            // An empty description from the new manifest keeps the old description.
            if (desc != "") plugin.Description = desc;

            // A new tooltip image replaces the old one only when the manifest names one and the
            // file exists.
            if (manifest?.TooltipImage != null && !string.IsNullOrWhiteSpace(manifest.TooltipImage))
            {
                string candidate = Path.Combine(Path.GetDirectoryName(newDll) ?? "", manifest.TooltipImage.Trim());
                if (File.Exists(candidate)) plugin.TooltipImage = candidate;
            }
            // versionStr can be null when there is no manifest version and no embedded version;
            // the old version is then kept.
            if (!string.IsNullOrEmpty(versionStr))
                plugin.Version = versionStr;
            // The updated path is queued as the temp target. An older queue entry with the
            // previous path stays, because entries match by path.
            SetTempTarget(plugin);
            PluginConfig.Save(_config);
            // The cleanup runs after the save, once the plugin no longer needs files from the
            // extraction folder unless the copy failed.
            CleanupZipDirs();
            RefreshPluginGrid();
        }

        /// <summary>
        /// Yes installs the plugin for the local Revit by copying it into the Addins folder and
        /// writing an .addin file there. No exports a folder with the DLL, its siblings, an .addin
        /// and a readme. Cancel does nothing.
        /// </summary>
        private void OnExportAddin()
        {
            var plugin = GetSelectedPlugin();
            if (plugin == null)
            {
                MessageBox.Show("请先选中一个插件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The three-way message box offers both modes: Yes installs locally, No exports.
            var choice = MessageBox.Show(
                "写入本机：直接生成 .addin 到 Revit Addins 目录，重启即生效。\n\n" +
                "导出：打包为文件夹（DLL + addin + 说明），适合分享给别人。\n\n" +
                "选择「是」= 写入本机，「否」= 导出打包",
                "导出方式", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (choice == MessageBoxResult.Cancel) return;

            // The .addin Name and Description use the alias when set, otherwise the plugin name.
            var displayName = string.IsNullOrWhiteSpace(plugin.Alias) ? plugin.Name : plugin.Alias;
            // The type is Application when the exported class itself is a concrete
            // IExternalApplication. It is Command otherwise, including when loading fails.
            var pluginType = IsApplication(plugin.DllPath, plugin.ClassName) ? "Application" : "Command";
            // A new ClientId is generated on every export, so two exports of the same plugin get
            // different ids.
            var commandGuid = Guid.NewGuid().ToString();

            if (choice == MessageBoxResult.Yes)
            {
                // The target is the Autodesk Revit Addins folder for one fixed release, under the
                // user's roaming AppData.
                var addInRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Autodesk", "Revit", "Addins", "2022");
                // Files go into a folder named after plugin.Name. The .addin file sits beside that
                // folder, in the Addins root.
                var targetDir = Path.Combine(addInRoot, plugin.Name);

                try
                {
                    Directory.CreateDirectory(targetDir);
                    var destDll = Path.Combine(targetDir, Path.GetFileName(plugin.DllPath));
                    // The main DLL is overwritten, while CopySiblings keeps any dependency that
                    // already exists in the target folder.
                    File.Copy(plugin.DllPath, destDll, true);
                    CopySiblings(plugin.DllPath, targetDir);

                    // A local install writes the absolute path of the copied DLL into the Assembly
                    // element.
                    var addinPath = Path.Combine(addInRoot, plugin.Name + ".addin");
                    File.WriteAllText(addinPath, BuildAddinXml(displayName, destDll, commandGuid, plugin.ClassName, pluginType), Encoding.UTF8);
                    MessageBox.Show($"已写入本机！\n{addinPath}\n\n重启 Revit 后插件将独立加载，不再依赖 MeldeRex。",
                        "写入成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("写入失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // The export mode uses the Windows Forms folder dialog, because WPF has no folder
                // picker.
                var folderDialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = $"选择导出目录（将在该目录下创建插件文件夹）"
                };
                if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                // The export folder is named after plugin.Name inside the chosen directory.
                var exportDir = Path.Combine(folderDialog.SelectedPath, plugin.Name);
                try
                {
                    Directory.CreateDirectory(exportDir);
                    var destDll = Path.Combine(exportDir, Path.GetFileName(plugin.DllPath));
                    File.Copy(plugin.DllPath, destDll, true);
                    CopySiblings(plugin.DllPath, exportDir);

                    var addinPath = Path.Combine(exportDir, $"{plugin.Name}.addin");
                    // An export writes only the bare DLL file name as the Assembly, and the readme
                    // tells the receiver to replace it with a full path.
                    var dllFileName = Path.GetFileName(plugin.DllPath);
                    File.WriteAllText(addinPath, BuildAddinXml(displayName, dllFileName, commandGuid, plugin.ClassName, pluginType), Encoding.UTF8);

                    // The readme repeats the install steps, with the plugin name and DLL file name
                    // filled in.
                    var readme = $"{plugin.Name} — Revit Plugin\n\n" +
                        $"安装方法：\n" +
                        $"  1. 将本文件夹复制到：\n" +
                        $"     %AppData%\\Autodesk\\Revit\\Addins\\2022\\\n" +
                        $"  2. 将 .addin 文件中的 Assembly 路径改为实际路径：\n" +
                        $"     <Assembly>C:\\Users\\...\\{plugin.Name}\\{Path.GetFileName(plugin.DllPath)}</Assembly>\n" +
                        $"  3. 重启 Revit\n\n" +
                        $"卸载：删除对应的 .addin 文件和文件夹即可。\n\n" +
                        $"如需修改插件显示名称，编辑 .addin 中的 <Name> 标签。\n技术支持：support@mail.example";
                    File.WriteAllText(Path.Combine(exportDir, "说明.txt"), readme, Encoding.UTF8);

                    MessageBox.Show($"已导出到：\n{exportDir}\n\n包含 DLL + addin + 说明.txt。\n接收方按照说明.txt 安装即可。",
                        "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Returns true only when the named class is public, concrete and assignable to
        /// IExternalApplication. Any load error gives false, and the export then falls back to
        /// "Command".
        /// </summary>
        private static bool IsApplication(string dllPath, string className)
        {
            try
            {
                var asm = Assembly.LoadFrom(dllPath);
                var appType = typeof(IExternalApplication);
                // Only the single class named by className is checked, not every type in the
                // assembly.
                return asm.GetExportedTypes().Any(t => t.FullName == className && t.IsClass && !t.IsAbstract && appType.IsAssignableFrom(t));
            }
            catch { return false; }
        }

        /// <summary>复制 DLL 同目录下的其他 DLL（依赖库）</summary>
        private static void CopySiblings(string srcDll, string destDir)
        {
            // Copies every other DLL directly in the source folder, with no subfolders. It returns
            // quietly when that folder does not exist.
            var srcDir = Path.GetDirectoryName(srcDll);
            if (!Directory.Exists(srcDir)) return;
            // The main DLL is skipped by a case-insensitive path comparison; the callers copy it
            // separately.
            foreach (var f in Directory.GetFiles(srcDir, "*.dll"))
            {
                if (string.Equals(f, srcDll, StringComparison.OrdinalIgnoreCase)) continue;
                var dest = Path.Combine(destDir, Path.GetFileName(f));
                // 已存在则跳过，不覆盖其他插件的同名依赖
                if (!File.Exists(dest))
                {
                    // A copy error for one dependency is ignored, so the remaining files are still
                    // copied.
                    try { File.Copy(f, dest, false); } catch { }
                }
            }
        }

        /// <summary>
        /// Builds the .addin XML by string concatenation. The name, assembly and class name are
        /// escaped with SecurityElement.Escape; type and guid are inserted unchanged.
        /// </summary>
        private static string BuildAddinXml(string name, string assembly, string guid, string className, string type)
        {
            // The display name is used for both Name and Description. Text values are
            // XML-escaped.
            name = System.Security.SecurityElement.Escape(name);
            // The escaped name is reused for both Name and Description, and VendorId is always
            // "MeldeRex".
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<RevitAddIns>\n" +
                "  <AddIn Type=\"" + type + "\">\n" +
                "    <Name>" + name + "</Name>\n" +
                "    <Assembly>" + System.Security.SecurityElement.Escape(assembly) + "</Assembly>\n" +
                "    <ClientId>" + guid + "</ClientId>\n" +
                "    <FullClassName>" + System.Security.SecurityElement.Escape(className) + "</FullClassName>\n" +
                "    <Description>" + name + "</Description>\n" +
                "    <VendorId>MeldeRex</VendorId>\n" +
                "  </AddIn>\n" +
                "</RevitAddIns>";
        }

        // ── UI helpers ──────────────────────────────────────────

        private Button MakeBtn(string text, Action onClick, Color? bg) =>
            MakeBtnInternal(text, onClick, bg, new Thickness(16, 0, 16, 0), 44);

        /// <summary>
        /// Side buttons use a smaller padding, no minimum width, and stretch to the panel width
        /// with the margin the caller gives.
        /// </summary>
        private Button MakeSideBtn(string text, Action onClick, Color? bg, Thickness margin)
        {
            var btn = MakeBtnInternal(text, onClick, bg, new Thickness(12, 0, 12, 0), 0);
            btn.Margin = margin;
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            return btn;
        }

        /// <summary>
        /// Shared by both button builders. Each button gets its own Style whose template replaces
        /// the default button look, and a click just calls the given action.
        /// </summary>
        private Button MakeBtnInternal(string text, Action onClick, Color? bg, Thickness padding, double minWidth)
        {
            var btn = new Button
            {
                Content = text,
                Height = 34,
                Padding = padding,
                MinWidth = minWidth,
                FontSize = 12,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC))
            };
            // A new Style and template are built for every button, so the bg colour baked into
            // each template stays separate.
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Button.TemplateProperty, CreateButtonTemplate(bg)));
            btn.Style = style;
            // Adapts the parameterless Action to the Click event, ignoring the sender and
            // arguments.
            btn.Click += (_, __) => onClick();
            return btn;
        }

        /// <summary>
        /// Builds a rounded Border containing a centred ContentPresenter. A given bg colour fills
        /// the border and turns the text white; without one the background is light grey.
        /// </summary>
        private static ControlTemplate CreateButtonTemplate(Color? bg)
        {
            var template = new ControlTemplate(typeof(Button));

            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borderFactory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)));
            // Only coloured buttons, the add and save buttons, take this branch.
            if (bg.HasValue)
            {
                borderFactory.SetValue(Border.BackgroundProperty, new SolidColorBrush(bg.Value));
                // TextBlock.ForegroundProperty is an inherited property, so setting it on the
                // Border turns the presented text white.
                borderFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Colors.White));
            }
            else
            {
                borderFactory.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5)));
            }

            // The presenter's small side margin keeps the text off the rounded edges.
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            contentPresenter.SetValue(MarginProperty, new Thickness(2, 0, 2, 0));
            borderFactory.AppendChild(contentPresenter);

            template.VisualTree = borderFactory;

            var trigger = new Trigger { Property = Control.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4))));
            template.Triggers.Add(trigger);

            return template;
        }

        private TextBlock Gap(int w = 8) => new TextBlock { Width = w };

        /// <summary>
        /// Shows a modal prompt owned by this window and returns the trimmed text. Cancel, closing
        /// the window, or blank input all return null, which every caller treats as "no change".
        /// </summary>
        private string ShowInputDialog(string title, string message, string defaultValue)
        {
            var dlg = new Window
            {
                Title = title,
                Width = 480,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true
            };
            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            var tb = new System.Windows.Controls.TextBox { Text = defaultValue, Margin = new Thickness(0, 0, 0, 10) };
            Grid.SetRow(tb, 1);
            grid.Children.Add(tb);
            tb.SelectAll();
            tb.Focus();

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetRow(btnPanel, 2);
            grid.Children.Add(btnPanel);

            // result stays null unless OK is pressed, so closing the window with the title-bar
            // button counts as cancel.
            string result = null;
            var okBtn = new Button { Content = "确定", Width = 70, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            // OK stores the raw text; trimming happens only at the return.
            okBtn.Click += (_, __) => { result = tb.Text; dlg.Close(); };
            var cancelBtn = new Button { Content = "取消", Width = 70, Height = 28 };
            // Cancel sets null explicitly, which gives the same result as closing the window.
            cancelBtn.Click += (_, __) => { result = null; dlg.Close(); };
            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);

            dlg.Content = grid;
            dlg.ShowDialog();
            // Input of only spaces gives null. Other input comes back without leading or trailing
            // spaces; for example, "  Tools " becomes "Tools".
            return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
        }
    }
}
