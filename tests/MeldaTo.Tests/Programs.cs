using System;
using System.Diagnostics;
using System.IO;

namespace MeldaTo.Tests
{
    /// <summary>Runs the product's built programs the way their callers do.</summary>
    internal static class Programs
    {
        internal static string Built(string fileName) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName); }

        internal static int Run(string exe, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo { FileName = exe, Arguments = arguments, UseShellExecute = false }))
            {
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(exe + " " + arguments); }
                return p.ExitCode;
            }
        }

        internal static string TempFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "meldato-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
