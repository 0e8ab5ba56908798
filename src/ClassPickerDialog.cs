/*
 * Builds in code a window that lists the class names found in a DLL and lets the user pick one as
 * the plugin entry. A choice made by double-click or the select button is stored in SelectedClass
 * and closes the window. Cancelling or closing leaves SelectedClass null, so whoever opens the
 * window reads it afterwards to tell the two outcomes apart.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MeldeRex
{
    internal class ClassPickerDialog : System.Windows.Window
    {
        public string SelectedClass { get; private set; }

        public ClassPickerDialog(List<string> classes, string dllName)
        {
            Title = $"选择插件类 — {dllName}";
            Width = 500; Height = 350;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;

            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The middle row takes all remaining height, so the list grows while the heading and
            // the button row keep their natural size.
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(new TextBlock
            {
                Text = $"在 {dllName} 中找到 {classes.Count} 个公开类，请选择插件入口：",
                Margin = new Thickness(0, 0, 0, 10), FontSize = 13, TextWrapping = TextWrapping.Wrap
            });

            var lv = new ListView();
            var gv = new GridView();
            // Binding to "." shows each item, a plain string, exactly as it is.
            gv.Columns.Add(new GridViewColumn { Header = "类名", Width = 420, DisplayMemberBinding = new Binding(".") });
            lv.View = gv;
            lv.ItemsSource = classes;
            lv.MouseDoubleClick += (_, __) =>
            {
                if (lv.SelectedItem is string c) { SelectedClass = c; Close(); }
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

            var okBtn = new Button { Content = "选择", Width = 70, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            // With nothing selected the button only warns and keeps the window open, so
            // SelectedClass is never set to null by this path.
            okBtn.Click += (_, __) => { if (lv.SelectedItem is string c) { SelectedClass = c; Close(); } else MessageBox.Show("请先选中一个类。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation); };
            btnPanel.Children.Add(okBtn);

            var cancelBtn = new Button { Content = "取消", Width = 70, Height = 28 };
            cancelBtn.Click += (_, __) => Close();
            btnPanel.Children.Add(cancelBtn);

            Content = grid;
        }
    }
}
