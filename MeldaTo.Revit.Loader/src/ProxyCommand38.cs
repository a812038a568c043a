/*
 * Fixes slot 38 for ProxyCommand38, a sealed, manually transacted subclass of CommandProxyBase.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MeldaTo.Revit.Loader
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ProxyCommand38 : CommandProxyBase
    {
        protected override int Slot { get { return 38; } }
    }
}
