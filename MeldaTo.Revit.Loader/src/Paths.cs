/*
 * Resolves the MeldaTo.bundle folder once and builds every other bundle path from it: Contents,
 * the settings file, the manager HTA, icons and tool files. The root is found by walking up from
 * the loader assembly's folder. Failing that it uses the per-user ApplicationPlugins folder, then
 * the machine-wide one, and finally the per-user path even if that folder does not exist.
 */
using System;
using System.IO;

namespace MeldaTo.Revit.Loader
{
    internal static class Paths
    {
        /// <summary>
        /// Cached root, set on the first read of BundleRoot and never cleared, so it stays fixed
        /// for the life of the process.
        /// </summary>
        private static string _root;

        // Bundle root. Resolved from the loader assembly's own location by walking upward to the
        // nearest bundle folder; falls back to the per-user, then the machine-wide plug-in folder.
        internal static string BundleRoot
        {
            get { return _root ?? (_root = ResolveRoot()); }
        }

        private static string ResolveRoot()
        {
            try
            {
                var asmPath = typeof(Paths).Assembly.Location;
                if (!string.IsNullOrWhiteSpace(asmPath))
                {
                    var dir = Path.GetDirectoryName(asmPath);
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        // Walks from the loader's folder up to the drive root and stops at the
                        // first MeldaTo.bundle folder.
                        for (var cur = new DirectoryInfo(dir); cur != null; cur = cur.Parent)
                        {
                            // The name comparison ignores case, so a folder named meldato.bundle
                            // also matches.
                            if (cur.Name.Equals("MeldaTo.bundle", StringComparison.OrdinalIgnoreCase))
                                return cur.FullName;
                        }
                    }
                }
            }
            catch { }

            var user = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "ApplicationPlugins", "MeldaTo.bundle");
            if (Directory.Exists(user)) return user;

            var machine = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "ApplicationPlugins", "MeldaTo.bundle");
            if (Directory.Exists(machine)) return machine;

            // When neither folder exists, the per-user path is still returned, so callers may get
            // a path that does not exist. Diagnostics.LogPath checks Directory.Exists before using
            // it.
            return user;
        }

        internal static string Contents { get { return Path.Combine(BundleRoot, "Contents"); } }
        internal static string Settings { get { return Path.Combine(Contents, "Tools", "settings.json"); } }
        internal static string Manager { get { return Path.Combine(Contents, "Manager", "MeldaToManager.hta"); } }
        internal static string Icon(string name) { return Path.Combine(Contents, "Icons", name); }
        /// <summary>
        /// Forward slashes become backslashes, so tools/x/run.dll maps to Contents\tools\x\run.dll,
        /// and null maps to Contents itself. A rooted value replaces Contents entirely, following
        /// Path.Combine.
        /// </summary>
        internal static string ToolPath(string relativePath) { return Path.Combine(Contents, (relativePath ?? string.Empty).Replace('/', '\\')); }
    }
}
