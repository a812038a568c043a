/*
 * Plain holder for a command's display name, class name and proxy class name, with no behavior of
 * its own.
 */
namespace MeldaTo.Revit.Loader
{
    internal sealed class RevitCommandItem
    {
        internal string DisplayName { get; set; }
        internal string ClassName { get; set; }
        internal string ProxyClassName { get; set; }
    }
}
