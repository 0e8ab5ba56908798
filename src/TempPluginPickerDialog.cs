/*
 * Lists TempPluginEntry items by name and class and hands back the one the user confirms. Enter,
 * double-click and the run button all go through Confirm. Confirm stores the selection in Selected
 * and closes the window, or warns and stays open when no row is selected; cancelling leaves
 * Selected null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace MeldeRex
{
    /// <summary>
    /// 选择要临时启用的插件。
    /// </summary>
    internal class TempPluginPickerDialog : Window
    {
        public TempPluginEntry? Selected { get; private set; }

        /// <summary>
        /// Kept as a field because Confirm, outside the constructor, reads its selection.
        /// </summary>
        private readonly ListView _lv;

        public TempPluginPickerDialog(List<TempPluginEntry> entries)
        {
            Title = "临时启用 — 选择插件";
            Width = 460; Height = 400;
            // Centred on the screen, which works whether or not an Owner is set.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;

            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(new TextBlock
            {
                Text = "本次会话新增了多个插件，请选择要临时启用的：\n（单击选中，双击或回车运行，↑↓ 键切换）",
                Margin = new Thickness(0, 0, 0, 10), FontSize = 13, TextWrapping = TextWrapping.Wrap
            });

            _lv = new ListView();
            var gv = new GridView();
            gv.Columns.Add(new GridViewColumn { Header = "插件", Width = 150, DisplayMemberBinding = new Binding("Name") });
            gv.Columns.Add(new GridViewColumn { Header = "类名", Width = 250, DisplayMemberBinding = new Binding("Class") });
            _lv.View = gv;
            _lv.ItemsSource = entries;
            // The first entry is preselected, so Enter or the run button works without a click. An
            // empty list leaves nothing selected, and Confirm then only warns.
            if (entries.Count > 0)
                _lv.SelectedIndex = 0;

            _lv.KeyDown += (s, e) =>
            {
                // Marking the key handled stops Return from bubbling further up the element tree.
                if (e.Key == Key.Return) { Confirm(); e.Handled = true; }
            };
            // A double-click anywhere in the list, not only on a row, confirms whatever row is
            // currently selected.
            _lv.MouseDoubleClick += (_, __) => Confirm();

            Grid.SetRow(_lv, 1);
            grid.Children.Add(_lv);

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            Grid.SetRow(btnPanel, 2);
            grid.Children.Add(btnPanel);

            var runBtn = new Button { Content = "运行", Width = 70, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            runBtn.Click += (_, __) => Confirm();
            btnPanel.Children.Add(runBtn);

            var cancelBtn = new Button { Content = "取消", Width = 70, Height = 28 };
            cancelBtn.Click += (_, __) => Close();
            btnPanel.Children.Add(cancelBtn);

            Content = grid;
            _lv.Focus();
        }

        private void Confirm()
        {
            if (_lv.SelectedItem is TempPluginEntry entry)
            {
                Selected = entry;
                Close();
            }
            else
            {
                MessageBox.Show("请先选中一个插件。", "提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
