// Stand-in for Revit itself, the host program: not Revit. It does only Revit's part in starting an
// add-in: reads a .addin manifest, starts its IExternalApplication against the stand-in Ribbon,
// prints that Ribbon, then runs the buttons named on standard input, one name a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("用法：RevitHost <插件.addin>（按钮名从标准输入逐行读取）");
                return 2;
            }
            string addinPath = Path.GetFullPath(args[0]);
            // Only the first AddIn entry whose Type is Application is started, and First throws
            // when there is none; Revit itself loads every AddIn entry in a manifest, command
            // entries included.
            var addIn = XDocument.Load(addinPath).Root.Elements("AddIn")
                .First(e => (string)e.Attribute("Type") == "Application");
            string assemblyPath = Path.Combine(Path.GetDirectoryName(addinPath), (string)addIn.Element("Assembly"));
            string className = (string)addIn.Element("FullClassName");

            Console.WriteLine("加载 " + assemblyPath + " : " + className);
            var app = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(className, true));
            var ribbon = new UIControlledApplication();
            try
            {
                Console.WriteLine("OnStartup: " + app.OnStartup(ribbon));
            }
            catch (Exception ex)
            {
                // Revit reports an add-in whose start-up throws and does not run it.
                Console.WriteLine("OnStartup 失败：" + ex.GetBaseException().Message);
                return 1;
            }

            var buttons = PrintRibbon(ribbon);
            var uiApp = new UIApplication(ribbon);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string name = line.Trim();
                if (name.Length == 0) continue;
                if (!buttons.TryGetValue(name, out var button))
                {
                    Console.WriteLine(name + ": 没有这个按钮");
                    continue;
                }
                RunCommand(button, uiApp);
            }

            Console.WriteLine("OnShutdown: " + app.OnShutdown(ribbon));
            return 0;
        }

        /// <summary>Prints every tab, panel and button, and returns the push buttons by name.</summary>
        private static Dictionary<string, PushButton> PrintRibbon(UIControlledApplication ribbon)
        {
            var buttons = new Dictionary<string, PushButton>();
            foreach (var tab in ribbon.RibbonTabs)
            {
                Console.WriteLine("标签页 " + tab);
                foreach (var panel in ribbon.GetRibbonPanels(tab))
                {
                    Console.WriteLine("  面板 " + panel.Name);
                    foreach (var item in panel.GetItems())
                    {
                        if (item is SplitButton split)
                        {
                            Console.WriteLine("    " + split.Name + " 「" + split.ItemText + "」");
                            foreach (var button in split.GetItems()) Add(button, "      ");
                        }
                        else Add((PushButton)item, "    ");
                    }
                }
            }
            return buttons;

            void Add(PushButton button, string indent)
            {
                Console.WriteLine(indent + button.Name + " 「" + button.ItemText + "」 " + button.ClassName);
                buttons[button.Name] = button;
            }
        }

        private static void RunCommand(PushButton button, UIApplication uiApp)
        {
            string message = "";
            try
            {
                var type = Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, true);
                var command = (IExternalCommand)Activator.CreateInstance(type);
                var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                Console.WriteLine(button.Name + ": " + result + (message.Length > 0 ? " " + message : ""));
            }
            catch (Exception ex)
            {
                Console.WriteLine(button.Name + ": 失败 " + ex.GetBaseException().Message);
            }
        }
    }
}
