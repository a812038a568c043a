// Stand-in for Revit's RevitAPI assembly. Revit is a host program these machines lack and is not
// rebuilt: this file holds only the types and members the MeldaTo loader uses.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet { }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The host's version numbers, as the running Revit reports them.</summary>
    public class ControlledApplication
    {
        public ControlledApplication(string versionNumber, string subVersionNumber, string versionBuild)
        {
            VersionNumber = versionNumber;
            SubVersionNumber = subVersionNumber;
            VersionBuild = versionBuild;
        }

        public string VersionNumber { get; }
        public string SubVersionNumber { get; }
        public string VersionBuild { get; }
    }
}
