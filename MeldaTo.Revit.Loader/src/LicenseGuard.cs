/*
 * Decides whether the Pro license is active by running an external License Guard executable and
 * reading its exit code, and caches a positive verdict for ten minutes. IsPro first runs a local
 * check. On any non-zero result it logs the reason read from a per-user state file and runs an
 * online refresh, passing the loader version and this machine's MAC addresses. Only exit code 0
 * counts as Pro; a timeout maps to -1 and a launch failure to -2. The whole check runs under one
 * lock, so concurrent callers wait instead of starting processes in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace MeldaTo.Revit.Loader
{
    internal static class LicenseGuard
    {
        // Reuse a recent Pro verdict for a short while before verifying again.
        private static readonly TimeSpan ProReuse = TimeSpan.FromMinutes(10);
        private const string Version = "v1.0.0";
        private const int CheckTimeoutMs = 30000;
        private const int RefreshTimeoutMs = 45000;
        private static readonly object Gate = new object();
        /// <summary>
        /// UTC expiry of the cached Pro verdict; MinValue means there is none. Only Accept moves it
        /// forward, and a failed check does not clear it.
        /// </summary>
        private static DateTime _proUntilUtc = DateTime.MinValue;

        internal static bool IsPro()
        {
            lock (Gate)
            {
                // Within ten minutes of a successful check, this returns true without starting any
                // process.
                if (DateTime.UtcNow < _proUntilUtc) return true;
                var exe = Path.Combine(Paths.Contents, "Manager", "MeldaTo.LicenseGuard.exe");
                if (!File.Exists(exe))
                {
                    Diagnostics.Log("License Guard executable was not found: " + exe);
                    return false;
                }
                var code = Run(exe, "check", CheckTimeoutMs);
                if (code == 0) return Accept("License Guard check: Pro.");
                Diagnostics.Log("License Guard check " + Describe(code) + ": " + ReadReason() + ". Trying online verification.");
                // Both arguments are quoted: the version, then all MACs joined by semicolons, in
                // the order MacAddresses returns them.
                code = Run(exe, "refresh \"" + Version + "\" \"" + string.Join(";", MacAddresses()) + "\"", RefreshTimeoutMs);
                if (code == 0) return Accept("Online license verification: Pro.");
                Diagnostics.Log("Online license verification " + Describe(code) + ": " + ReadReason() + ".");
                return false;
            }
        }

        private static bool Accept(string message)
        {
            _proUntilUtc = DateTime.UtcNow.Add(ProReuse);
            Diagnostics.Log(message);
            return true;
        }

        private static int Run(string exe, string arguments, int timeoutMs)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo { FileName = exe, Arguments = arguments, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    // Negative codes are reserved here: -2 means no process was started or the
                    // launch threw, and -1 means a timeout after which the process is killed.
                    // Describe turns these into log text.
                    if (p == null) return -2;
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return -1; }
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Log("License Guard could not run: " + ex.Message);
                return -2;
            }
        }

        private static string Describe(int code) { return code == -1 ? "timed out" : (code == -2 ? "could not run" : "returned " + code); }

        private static string ReadReason()
        {
            try
            {
                var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldaTo", "license.state.json");
                if (!File.Exists(state)) return "no license state written";
                var text = File.ReadAllText(state);
                // Pulls the status and reason string values out of the JSON text with patterns
                // that allow escaped characters inside the quotes, then unescapes them. A missing
                // field shows as ? or no reason.
                var status = Regex.Match(text, "\"status\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                var reason = Regex.Match(text, "\"reason\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                return (status.Success ? Regex.Unescape(status.Groups[1].Value) : "?") + " | " + (reason.Success ? Regex.Unescape(reason.Groups[1].Value) : "no reason");
            }
            catch (Exception ex) { return "license state unreadable (" + ex.Message + ")"; }
        }

        private static List<string> MacAddresses()
        {
            var physical = new List<string>(); var other = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    string mac; try { mac = nic.GetPhysicalAddress().ToString().ToUpperInvariant(); } catch { continue; }
                    // Skips addresses that are not 12 characters long, that are all zeros, or that
                    // were already seen, so each MAC appears once.
                    if (mac.Length != 12 || mac == "000000000000" || !seen.Add(mac)) continue;
                    switch (nic.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Ethernet: case NetworkInterfaceType.Wireless80211: case NetworkInterfaceType.GigabitEthernet: case NetworkInterfaceType.FastEthernetT: physical.Add(mac); break;
                        default: other.Add(mac); break;
                    }
                }
            }
            catch (Exception ex) { Diagnostics.Log("License MAC scan failed: " + ex.Message); }
            // Ethernet and Wi-Fi adapters come first and then all others, each group in
            // enumeration order. If the scan fails partway, whatever was gathered is still
            // returned.
            physical.AddRange(other); return physical;
        }
    }
}
