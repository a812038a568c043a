/*
 * Records the running Revit version, build and .NET runtime tag once at startup, for use in log
 * lines and manager arguments. For 2025 and 2026 only, it then rewrites that year's .addin
 * manifest so its application Assembly entry names the loader DLL built for this runtime.
 * Initialize must run before Year, Build or NetTag are read; until then they are 0 or null.
 */
using System;
using System.IO;
using System.Xml;
using Autodesk.Revit.UI;

namespace MeldaTo.Revit.Loader
{
    internal static class HostContext
    {
        internal static int Year { get; private set; }
        internal static string Build { get; private set; }
        internal static string NetTag { get; private set; }

        internal static void Initialize(UIControlledApplication app)
        {
            // Prefer SubVersionNumber as the product build; fall back to VersionBuild.
            int y; int.TryParse(app.ControlledApplication.VersionNumber, out y); Year = y;
            Build = app.ControlledApplication.SubVersionNumber;
            if (string.IsNullOrWhiteSpace(Build)) Build = app.ControlledApplication.VersionBuild ?? string.Empty;
            // Example: Environment.Version.Major 8 gives NET8, while 4 (.NET Framework) gives
            // NET48.
            NetTag = Environment.Version.Major >= 10 ? "NET10" : Environment.Version.Major >= 8 ? "NET8" : "NET48";
            SelectPreferredLoaderForNextLaunch();
        }

        private static void SelectPreferredLoaderForNextLaunch()
        {
            if (Year != 2025 && Year != 2026) return;
            try
            {
                var yearRoot = Path.Combine(Paths.Contents, "Revit", Year.ToString());
                var fileName = "MeldaTo.Revit.Loader." + Year + "." + NetTag + ".v100fixed.dll";
                var loader = Path.Combine(yearRoot, fileName);
                var manifest = Path.Combine(yearRoot, "MeldaTo.Revit." + Year + ".addin");
                if (!File.Exists(loader) || !File.Exists(manifest)) return;
                var doc = new XmlDocument();
                doc.Load(manifest);
                var node = doc.SelectSingleNode("//AddIn[@Type='Application']/Assembly");
                if (node == null) return;
                var expected = ".\\" + fileName;
                // The entry already names the expected file (compared case-insensitively after
                // trimming), so the manifest is left untouched rather than rewritten on every
                // launch.
                if (string.Equals((node.InnerText ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase)) return;
                // The new value is a relative path: .\ followed by the runtime-specific file name.
                node.InnerText = expected;
                doc.Save(manifest);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and the manifest is left as it was on disk.
                Diagnostics.Log("Revit runtime manifest selection deferred: " + ex.GetType().Name);
            }
        }
    }
}
