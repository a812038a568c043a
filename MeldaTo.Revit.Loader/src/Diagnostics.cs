/*
 * Appends timestamped lines to a single log file, tagged with the Revit year, and swallows every
 * failure so logging never throws into callers. Log takes a process-wide lock and resolves the
 * path through LogPath. It then creates the folder if needed, lets RotateDaily drop a stale or
 * empty file, and appends the line. LogPath asks Paths for the bundle root and uses the temp
 * folder when that root is missing or unreadable.
 */
using System;
using System.IO;

namespace MeldaTo.Revit.Loader
{
    internal static class Diagnostics
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Per-thread flag that is set while Paths.BundleRoot is read, so a log call made during
        /// that read takes the temp-folder path instead of recursing.
        /// </summary>
        [ThreadStatic] private static bool _resolving;

        internal static string LogPath
        {
            get
            {
                // Log lives with the bundle (derived from the loader assembly location), falling
                // back to the temp folder. Guarded against re-entry while the root is resolved.
                if (!_resolving)
                {
                    try
                    {
                        _resolving = true;
                        var root = Paths.BundleRoot;
                        if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                            return Path.Combine(root, "MeldaTo_Log.txt");
                    }
                    catch { }
                    finally { _resolving = false; }
                }
                return Path.Combine(Path.GetTempPath(), "MeldaTo_Log.txt");
            }
        }

        private static void RotateDaily(string path)
        {
            // Rotate to a fresh log once per day so it never grows unbounded.
            try
            {
                if (!File.Exists(path)) return;
                var info = new FileInfo(path);
                if (info.Length == 0) { info.Delete(); return; }
                // Example: a log last written yesterday at 23:59 is deleted on the first write
                // today, so the file only ever holds one local calendar day.
                if (info.LastWriteTime.Date != DateTime.Now.Date) info.Delete();
            }
            catch { }
        }

        internal static void Log(string message)
        {
            try
            {
                lock (Gate)
                {
                    var path = LogPath;
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    RotateDaily(path);
                    // HostContext.Year is 0 until HostContext.Initialize runs, so lines written
                    // before then read [REVIT 0].
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [REVIT " + HostContext.Year + "]  " + message + Environment.NewLine, System.Text.Encoding.Default);
                }
            }
            catch
            {
            }
        }
    }
}
