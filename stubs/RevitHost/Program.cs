// Host example, a stand-in for Revit's part in loading an add-in (Revit is not rebuilt):
//   RevitHost.exe <file.addin> [--year 2024] [--subversion 2024.0] [--build <build>] [Command ...]
// It reads the manifest's Application entry, loads its assembly, creates the class and calls
// OnStartup, prints the result and the ribbon the add-in built, raises Idling once, runs each named
// command as Revit does (create the class, call Execute) and calls OnShutdown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string addin = null, year = "2024", subVersion = null, build = "";
            var commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--year") year = args[++i];
                else if (args[i] == "--subversion") subVersion = args[++i];
                else if (args[i] == "--build") build = args[++i];
                else if (addin == null) addin = args[i];
                else commands.Add(args[i]);
            }

            var manifest = new XmlDocument();
            manifest.Load(addin);
            XmlNode entry = manifest.SelectSingleNode("//AddIn[@Type='Application']");
            string className = entry["FullClassName"].InnerText.Trim();
            string assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addin)), entry["Assembly"].InnerText.Trim().Replace('\\', '/'));
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, true));
            var ui = new UIControlledApplication(new ControlledApplication(year, subVersion ?? year + ".0", build));

            Console.WriteLine("OnStartup: " + application.OnStartup(ui));
            foreach (string tab in ui.Tabs) Console.WriteLine("Tab " + tab);
            foreach (RibbonPanel panel in ui.Panels)
            {
                Console.WriteLine("  Panel " + panel.Name + " (tab " + panel.TabName + ")");
                foreach (RibbonItem item in panel.Items) Print(item, "    ");
            }
            ui.RaiseIdling();

            // Commands are named by full class name, or by class name in the application's namespace.
            string ns = className.Substring(0, className.LastIndexOf('.') + 1);
            foreach (string name in commands)
            {
                string message = "";
                Result result;
                try
                {
                    var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(name) ?? assembly.GetType(ns + name, true));
                    result = command.Execute(new ExternalCommandData(), ref message, new ElementSet());
                }
                catch (Exception ex)
                {
                    result = Result.Failed;
                    message = ex.GetType().Name + ": " + ex.Message;
                }
                Console.WriteLine(name + ": " + result + (string.IsNullOrEmpty(message) ? "" : " - " + message));
                foreach (string dialog in TaskDialog.Shown) Console.WriteLine("  TaskDialog " + dialog);
                TaskDialog.Shown.Clear();
            }
            Console.WriteLine("OnShutdown: " + application.OnShutdown(ui));
        }

        private static void Print(RibbonItem item, string indent)
        {
            var push = item as PushButton;
            Console.WriteLine(indent + item.ItemText + " -> " + (push != null ? push.ClassName : "pull-down") + (item.Visible ? "" : " (hidden)"));
            var pull = item as PulldownButton;
            if (pull != null)
                foreach (PushButton button in pull.Items) Print(button, indent + "  ");
        }
    }
}
