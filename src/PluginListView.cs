/*
 * Holds the icon machinery and two picker windows. IconPool scans the group subfolders of an icons
 * folder under the user's application data, caches 32×32 bitmaps by key, and copies chosen local
 * images into a folder under PluginsDir, returning a key prefixed with "custom:". IconPickerDialog
 * draws every grouped icon from IconPool, dims management icons and icons marked as used, and
 * reports the choice through ResultKey. PluginPickerDialog lists PluginInfo objects and returns
 * the chosen one, while PluginItemView is a plain row of preformatted display values plus the
 * PluginInfo it came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MeldeRex
{
    internal class PluginItemView
    {
        public string SeqText { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string ClassName { get; set; }
        public string OriginalDllPath { get; set; }
        public string CopyStatus { get; set; }

        public string StatusText { get; set; }
        public string SessionText { get; set; }
        public Brush SessionBrush { get; set; }

        public BitmapSource? IconSource { get; set; }
        public PluginInfo Plugin { get; set; }
    }

    internal class PluginPickerDialog : Window
    {
        /// <summary>
        /// Stays null if the window closes without a choice; double-click and the add button set it
        /// just before closing.
        /// </summary>
        public PluginInfo? SelectedPlugin { get; private set; }

        public PluginPickerDialog(List<PluginInfo> candidates)
        {
            Title = "选择已有插件";
            Width = 500; Height = 350;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;

            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(new TextBlock
            {
                Text = "选择一个已注册的插件添加到当前标签页：",
                Margin = new Thickness(0, 0, 0, 10), FontSize = 13
            });

            var lv = new ListView();
            var gv = new GridView();
            // Columns bind by property name on each PluginInfo, so a renamed property leaves its
            // column blank without raising an error.
            gv.Columns.Add(new GridViewColumn { Header = "名称", Width = 120, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
            gv.Columns.Add(new GridViewColumn { Header = "别名", Width = 80, DisplayMemberBinding = new System.Windows.Data.Binding("Alias") });
            gv.Columns.Add(new GridViewColumn { Header = "DLL", Width = 160, DisplayMemberBinding = new System.Windows.Data.Binding("DllPath") });
            lv.View = gv;
            lv.ItemsSource = candidates;
            lv.MouseDoubleClick += (_, __) =>
            {
                if (lv.SelectedItem is PluginInfo p) { SelectedPlugin = p; Close(); }
            };
            Grid.SetRow(lv, 1);
            grid.Children.Add(lv);

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            Grid.SetRow(btnPanel, 2);
            grid.Children.Add(btnPanel);

            var okBtn = new Button { Content = "添加", Width = 70, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            okBtn.Click += (_, __) => { if (lv.SelectedItem is PluginInfo p) { SelectedPlugin = p; Close(); } else MessageBox.Show("请先选中一个插件。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation); };
            btnPanel.Children.Add(okBtn);

            var cancelBtn = new Button { Content = "取消", Width = 70, Height = 28 };
            cancelBtn.Click += (_, __) => Close();
            btnPanel.Children.Add(cancelBtn);

            Content = grid;
        }
    }

    internal class IconPickerDialog : Window
    {
        /// <summary>
        /// Null means the window was closed with no action. An empty string comes from restore when
        /// there is no original key; otherwise the value is a pool key or a "custom:" path.
        /// </summary>
        public string? ResultKey { get; private set; }

        /// <summary>
        /// usedIcons may be null, and then only management icons are blocked.
        /// </summary>
        public IconPickerDialog(string? currentKey, string? originalKey, HashSet<string>? usedIcons)
        {
            Title = "更换图标";
            Width = 500; Height = 320;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;

            var stack = new StackPanel { Margin = new Thickness(12) };

            stack.Children.Add(new TextBlock
            {
                Text = "选择预设图标：", FontSize = 13, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var sv = new ScrollViewer { Height = 200 };
            var groupPanel = new StackPanel();

            // Reading Groups runs IconPool.Init, so a missing icons folder or one with no usable
            // images leaves this panel empty, and only import and restore remain.
            foreach (var grp in IconPool.Groups)
            {
                groupPanel.Children.Add(new TextBlock
                {
                    Text = $"{grp.Key} ({grp.Value.Count})",
                    FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)),
                    Margin = new Thickness(0, 6, 0, 2)
                });

                var wp = new WrapPanel();
                foreach (var key in grp.Value)
                {
                    bool isMgmt = IconPool.MgmtKeys.Contains(key);
                    // The current key is never counted as used, so an entry can keep or re-pick
                    // its own icon even when that icon is listed in usedIcons.
                    bool isUsed = usedIcons != null && usedIcons.Contains(key) && key != currentKey;
                    bool blocked = isMgmt || isUsed;

                    var img = new Image
                    {
                        Source = IconPool.Get(key), Width = 36, Height = 36,
                        Margin = new Thickness(3), Cursor = blocked ? System.Windows.Input.Cursors.No : System.Windows.Input.Cursors.Hand,
                        Tag = key,
                        Opacity = blocked ? 0.25 : (key == currentKey ? 0.5 : 1.0),
                        ToolTip = isMgmt ? "管理专用，不可选用" : isUsed ? "已被使用" : null
                    };

                    // Blocked icons get no click handler, so clicking one does nothing beyond
                    // showing the no-entry cursor.
                    if (!blocked)
                    {
                        img.MouseLeftButtonDown += (s, _) =>
                        {
                            ResultKey = (string)((Image)s).Tag;
                            Close();
                        };
                    }
                    wp.Children.Add(img);
                }
                groupPanel.Children.Add(wp);
            }
            sv.Content = groupPanel;
            stack.Children.Add(sv);

            var importBtn = new Button { Content = "从本地添加图标...", Height = 30, Margin = new Thickness(0, 10, 0, 4), Width = 160 };
            importBtn.Click += (_, __) =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Title = "选择图标图片", Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp" };
                if (dlg.ShowDialog() == true)
                {
                    // A fresh GUID names the target folder, so each import gets its own directory
                    // and never overwrites another import's file.
                    string tempId = Guid.NewGuid().ToString();
                    ResultKey = IconPool.ImportCustomIcon(dlg.FileName, tempId);
                    Close();
                }
            };
            stack.Children.Add(importBtn);

            var restoreBtn = new Button
            {
                Content = "恢复原图标", Height = 30, Width = 160,
                Foreground = new SolidColorBrush(Colors.Gray)
            };
            // Restoring with no original key gives an empty string, which the caller can tell
            // apart from the null left by simply closing.
            restoreBtn.Click += (_, __) => { ResultKey = originalKey ?? ""; Close(); };
            stack.Children.Add(restoreBtn);

            Content = stack;
        }
    }

    public static class IconPool
    {
        /// <summary>
        /// These four keys are gathered into MgmtKeys, which the picker blocks and AllSelectable
        /// leaves out.
        /// </summary>
        public const string Gear = "插件管理图标-1784735056316";
        public const string Wrench = "手动测试图标 v2-1784735066773";
        public const string Lock = "受限测试图标-1784735063211";
        public const string Temp = "警告图标-1784734807731";
        public const string DefaultIconKey = "榔头图标-1784964910806";
        /// <summary>
        /// Maps each group folder name to its sorted icon keys. It stays null until Init finds at
        /// least one non-empty group.
        /// </summary>
        private static Dictionary<string, List<string>>? _groups;
        /// <summary>
        /// Set only after a successful scan, so Init rescans on every call for as long as the
        /// folder is missing or holds no images.
        /// </summary>
        private static bool _init;

        public static string IconDir =>
            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MeldeRex", "Icons");

        public static Dictionary<string, List<string>> Groups
        {
            get { Init(); return _groups ?? new(); }
        }

        public static List<string> AllSelectable
        {
            get
            {
                Init();
                // Flattens every group into one list and removes the management keys.
                return _groups!.Values.SelectMany(x => x).Where(k => !MgmtKeys.Contains(k)).ToList();
            }
        }

        public static void Init()
        {
            if (_init)
                return;
            if (!System.IO.Directory.Exists(IconDir))
                return;

            var result = new Dictionary<string, List<string>>();
            foreach (var dir in System.IO.Directory.GetDirectories(IconDir))
            {
                string group = System.IO.Path.GetFileName(dir);
                // A folder with this exact name is left out of the groups, so its images never
                // appear in the picker. LoadKey still searches it, though, so its icons can be
                // loaded by key.
                if (group == "插件管理专用")
                    continue;
                // Only .png, .jpg and .jpeg files count, matched case-insensitively. Keys drop the
                // extension, so a.png and a.jpg in one folder give the key "a" twice.
                var keys = System.IO.Directory.GetFiles(dir)
                    .Where(f =>
                        f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    .Select(f => System.IO.Path.GetFileNameWithoutExtension(f))
                    .OrderBy(k => k)
                    .ToList();
                if (keys.Count > 0)
                    result[group] = keys;
            }

            if (result.Count == 0)
                return;
            _groups = result;
            _init = true;
        }

        private static readonly Dictionary<string, BitmapSource> _cache = new();

        public static BitmapSource? Get(string? key)
        {
            Init();
            if (string.IsNullOrWhiteSpace(key))
                return null;
            // A custom key holds a file path after the seven-character prefix. Such keys bypass
            // the cache, so the file is read and rescaled on every call.
            if (key.StartsWith("custom:"))
                return LoadFile(key.Substring(7));
            if (_cache.TryGetValue(key, out var cached))
                return cached;
            var bi = LoadKey(key);
            // Failed loads are not cached, so a missing key is searched for again on each request.
            if (bi != null)
                _cache[key] = bi;
            return bi;
        }

        public static string ImportCustomIcon(string sourcePath, string pluginId)
        {
            // The copy lands at PluginsDir/<pluginId>/icon plus the source extension and
            // overwrites an earlier file there. For example, pics/a.PNG becomes <id>/icon.PNG, and
            // the key becomes "custom:" followed by that full path.
            string dir = System.IO.Path.Combine(PluginConfig.PluginsDir, pluginId);
            System.IO.Directory.CreateDirectory(dir);
            string ext = System.IO.Path.GetExtension(sourcePath);
            string dest = System.IO.Path.Combine(dir, "icon" + ext);
            System.IO.File.Copy(sourcePath, dest, true);
            return "custom:" + dest;
        }

        private static BitmapSource? LoadKey(string name)
        {
            if (!System.IO.Directory.Exists(IconDir))
                return null;
            foreach (var dir in System.IO.Directory.GetDirectories(IconDir))
            {
                // The empty extension is tried first, so a key that already carries its extension
                // also resolves. Group folders are searched in the order the file system returns
                // them, and the first match wins.
                foreach (var ext in new[] { "", ".png", ".jpg", ".jpeg" })
                {
                    string path = System.IO.Path.Combine(dir, name + ext);
                    if (System.IO.File.Exists(path))
                        return LoadFile(path);
                }
            }
            return null;
        }

        private static BitmapSource? LoadFile(string path)
        {
            // Any failure to open or draw the file gives null, which Get passes on as no icon.
            try
            {
                using var img = System.Drawing.Image.FromFile(path);
                // Every source is scaled to a fixed 32×32 bitmap at 96 DPI whatever its aspect
                // ratio, so non-square images are stretched.
                using var bmp = new System.Drawing.Bitmap(32, 32);
                bmp.SetResolution(96, 96);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(img, 0, 0, 32, 32);
                }
                return ConvertToBitmapSource(bmp);
            }
            catch { return null; }
        }

        private static BitmapSource ConvertToBitmapSource(System.Drawing.Bitmap bmp)
        {
            // Format32bppArgb keeps its bytes in blue, green, red, alpha order in memory, which
            // matches WPF's Bgra32, so the pixels are handed over without conversion.
            var bmpData = bmp.LockBits(
                new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var bs = BitmapSource.Create(
                bmp.Width, bmp.Height, 96d, 96d,
                PixelFormats.Bgra32,
                null, bmpData.Scan0, bmpData.Stride * bmp.Height, bmpData.Stride);
            // BitmapSource.Create has already copied the pixels, so the bits can be unlocked here.
            // Freezing makes the result immutable, so the cache can share one instance.
            bmp.UnlockBits(bmpData);
            bs.Freeze();
            return bs;
        }

        public static readonly HashSet<string> MgmtKeys = new(new[] { Gear, Wrench, Lock, Temp });
    }
}
