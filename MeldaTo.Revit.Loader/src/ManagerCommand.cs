/*
 * Defines the Revit commands behind the manager buttons. Five sealed subclasses of ManagerCommand
 * each supply an action name, and the shared Execute passes it to ManagerLauncher.Open and reports
 * success. EmptyCommand stands apart and only shows a "No Loaded DLL" dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MeldaTo.Revit.Loader
{
    [Transaction(TransactionMode.Manual)]
    public sealed class AddCommand : ManagerCommand { protected override string Action { get { return "Add"; } } }

    [Transaction(TransactionMode.Manual)]
    public sealed class RemoveCommand : ManagerCommand { protected override string Action { get { return "Remove"; } } }

    [Transaction(TransactionMode.Manual)]
    public sealed class AboutCommand : ManagerCommand { protected override string Action { get { return "About"; } } }

    [Transaction(TransactionMode.Manual)]
    public sealed class UpdateCommand : ManagerCommand { protected override string Action { get { return "Update"; } } }

    [Transaction(TransactionMode.Manual)]
    public sealed class SettingsCommand : ManagerCommand { protected override string Action { get { return "Settings"; } } }

    /// <summary>
    /// An exception rethrown by ManagerLauncher.Open is not caught here, so it reaches Revit.
    /// Execute returns Succeeded as soon as the process has started, without waiting for the
    /// manager to finish.
    /// </summary>
    public abstract class ManagerCommand : IExternalCommand
    {
        protected abstract string Action { get; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // One entry point: the manager. Each action opens one of its views.
            ManagerLauncher.Open(Action);
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class EmptyCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            TaskDialog.Show("MeldaTo", "No Loaded DLL");
            return Result.Succeeded;
        }
    }
}
