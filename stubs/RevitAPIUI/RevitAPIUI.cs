// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll): not Revit, only the members that MeldeRex
// calls, plus what the stand-in host (stubs/RevitHost) reads back. It keeps the Ribbon it is given
// in memory and shows task dialogs on the console. Inside Revit the real assembly is used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    /// <summary>What an add-in gets at start-up: it owns the Ribbon's tabs and panels.</summary>
    public class UIControlledApplication
    {
        private readonly List<string> _tabs = new();
        private readonly Dictionary<string, List<RibbonPanel>> _panels = new();

        /// <summary>Tab names in the order they were created (read by the host).</summary>
        public IList<string> RibbonTabs => _tabs.AsReadOnly();

        public void CreateRibbonTab(string tabName)
        {
            if (_panels.ContainsKey(tabName))
                throw new ArgumentException("Tab already exists: " + tabName, nameof(tabName));
            _tabs.Add(tabName);
            _panels[tabName] = new List<RibbonPanel>();
        }

        /// <summary>
        /// A panel name already used in the tab is simply added again in this stub, whereas Revit
        /// throws an ArgumentException for a duplicate panel name.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            PanelsOf(tabName).Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => new(PanelsOf(tabName));

        private List<RibbonPanel> PanelsOf(string tabName)
        {
            if (!_panels.TryGetValue(tabName, out var panels))
                throw new ArgumentException("No such tab: " + tabName, nameof(tabName));
            return panels;
        }
    }

    /// <summary>What a command gets: the same Ribbon that start-up built.</summary>
    public class UIApplication
    {
        private readonly UIControlledApplication _ribbon;

        public UIApplication(UIControlledApplication ribbon) { _ribbon = ribbon; }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _ribbon.GetRibbonPanels(tabName);
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name))
                throw new ArgumentException("Item name already used in this panel: " + itemData.Name);
            RibbonItem item = itemData is PushButtonData data ? new PushButton(data) : new SplitButton(itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.AsReadOnly();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }

        public string Name { get; }
        public string Text { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }

        // Kept as object, so that this class loads where WPF is missing (Mono); only the
        // accessors touch ImageSource.
        private object _largeImage, _toolTipImage;
        public ImageSource LargeImage { get => (ImageSource)_largeImage; set => _largeImage = value; }
        public ImageSource ToolTipImage { get => (ImageSource)_toolTipImage; set => _toolTipImage = value; }
    }

    public class SplitButtonData : RibbonItemData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; }

        public string Name { get; }
        public string ItemText { get; }
        public bool Visible { get; set; } = true;
    }

    /// <summary>Keeps the data it was made from, so the host can run its command.</summary>
    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class SplitButton : RibbonItem
    {
        private readonly List<PushButton> _buttons = new();

        internal SplitButton(RibbonItemData data) : base(data) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (_buttons.Any(b => b.Name == buttonData.Name))
                throw new ArgumentException("Item name already used in this button: " + buttonData.Name);
            var button = new PushButton(buttonData);
            _buttons.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => _buttons.AsReadOnly();
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Yes = 2,
        No = 4
    }

    public enum TaskDialogResult
    {
        None = 0,
        Yes = 6,
        No = 7,
        Close = 8
    }

    /// <summary>Writes its title and text to the console; a Yes/No question reads the answer from it.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "] " + mainInstruction);
            return TaskDialogResult.Close;
        }

        public TaskDialogResult Show()
        {
            Console.WriteLine("[" + Title + "] " + MainInstruction);
            if (!string.IsNullOrEmpty(MainContent))
                Console.WriteLine(MainContent);
            // When Yes is not among the buttons, this stub returns Close at once without reading
            // input, even if No is set; Revit shows the dialog with the buttons set and waits for
            // one to be chosen.
            if ((CommonButtons & TaskDialogCommonButtons.Yes) == 0)
                return TaskDialogResult.Close;
            Console.Write("(是 y / 否 n) ");
            var answer = (Console.ReadLine() ?? "").Trim().ToLowerInvariant();
            // The answer is trimmed and lower-cased, so "Y " counts as Yes; any other text, and an
            // empty line or end of input (ReadLine null becomes ""), counts as No rather than as a
            // closed dialog.
            return answer == "y" || answer == "yes" || answer == "是" ? TaskDialogResult.Yes : TaskDialogResult.No;
        }
    }
}
