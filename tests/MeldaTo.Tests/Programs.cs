using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Xunit;

// The tests share process-wide state: environment variables, the loader's statics and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

        /// <summary>Copies the built licence helper into folder, its server setting pointed at serverUrl.</summary>
        internal static string LicenseGuardIn(string folder, string serverUrl)
        {
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(folder, "MeldaTo.LicenseGuard.exe");
            File.Copy(Built("MeldaTo.LicenseGuard.exe"), exe, true);
            File.WriteAllText(exe + ".config", File.ReadAllText(Built("MeldaTo.LicenseGuard.exe.config"))
                .Replace("https://tools-vendor.example/api/license/refresh", serverUrl));
            return exe;
        }

        /// <summary>license.state.json under LocalApplicationData, as the loader reads it.</summary>
        internal static Dictionary<string, string> LicenseState()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldaTo", "license.state.json");
            return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        }

        internal static string UnusedLoopbackUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }
    }

    /// <summary>The refusing licence server stand-in, started on a free loopback port.</summary>
    internal sealed class RefusingLicenseServer : IDisposable
    {
        private readonly Process _process;

        internal RefusingLicenseServer()
        {
            Url = Programs.UnusedLoopbackUrl();
            _process = Process.Start(new ProcessStartInfo(Programs.Built("LicenseServer.exe"), Url) { UseShellExecute = false, RedirectStandardOutput = true });
            // The stand-in prints one line once it listens.
            _process.StandardOutput.ReadLine();
        }

        internal string Url { get; }

        public void Dispose()
        {
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
