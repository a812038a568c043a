// Stand-in for Revit's RevitAPIUI assembly. Revit is a host program these machines lack and is not
// rebuilt: this file holds only the types and members the MeldaTo loader uses, and keeps what an
// add-in creates (tabs, panels, items, dialogs shown) where a host can read it back.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData { }

    public class UIControlledApplication
    {
        public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }

        public ControlledApplication ControlledApplication { get; }
        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        public event EventHandler<IdlingEventArgs> Idling;

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new ArgumentException("The tab " + tabName + " already exists.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new ArgumentException("The tab " + tabName + " does not exist.");
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }

        /// <summary>Called by the host when it has nothing else to do.</summary>
        public void RaiseIdling() { Idling?.Invoke(this, new IdlingEventArgs()); }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; }

        public string TabName { get; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = itemData is PushButtonData push ? new PushButton(push) : (RibbonItem)new PulldownButton(itemData);
            Items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData itemData1, RibbonItemData itemData2)
        {
            return new List<RibbonItem> { AddItem(itemData1), AddItem(itemData2) };
        }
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
    }

    public class PulldownButtonData : RibbonItemData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public abstract class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; }

        public string Name { get; }
        public string ItemText { get; }
        public bool Visible { get; set; } = true;
        public string ToolTip { get; set; }
    }

    public abstract class RibbonButton : RibbonItem
    {
        // Held as object so this class loads where WPF is missing.
        private object _image, _largeImage;

        internal RibbonButton(RibbonItemData data) : base(data) { }

        public ImageSource Image { get { return (ImageSource)_image; } set { _image = value; } }
        public ImageSource LargeImage { get { return (ImageSource)_largeImage; } set { _largeImage = value; } }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data) { ClassName = data.ClassName; }

        public string ClassName { get; }
    }

    public class PulldownButton : RibbonButton
    {
        internal PulldownButton(RibbonItemData data) : base(data) { }

        public List<PushButton> Items { get; } = new List<PushButton>();

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            Items.Add(button);
            return button;
        }
    }

    public class TaskDialog
    {
        /// <summary>Every dialog shown, as "title: text", for the host to read back.</summary>
        public static List<string> Shown { get; } = new List<string>();

        /// <summary>
        /// Records the text, shows nothing and returns void. Revit's TaskDialog.Show displays a
        /// modal dialog and returns the chosen button as a TaskDialogResult.
        /// </summary>
        public static void Show(string title, string mainInstruction) { Shown.Add(title + ": " + mainInstruction); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}
