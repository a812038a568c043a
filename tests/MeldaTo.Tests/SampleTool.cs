using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MeldaTo.Tests
{
    /// <summary>
    /// This test assembly doubles as a DLL tool; this is its first IExternalCommand.
    /// </summary>
    public sealed class SampleToolCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) { return Result.Succeeded; }

        /// <summary>A command the proxy registry refuses: it has no parameterless constructor.</summary>
        public sealed class WithoutDefaultConstructor : IExternalCommand
        {
            public WithoutDefaultConstructor(int value) { }

            public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) { return Result.Succeeded; }
        }
    }
}
