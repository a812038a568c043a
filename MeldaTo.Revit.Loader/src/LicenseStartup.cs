/*
 * Runs the manager HTA through a hidden mshta.exe with a LicenseStartup action, passing the host
 * year, runtime tag and escaped build as query arguments. Failures are only logged, so Revit
 * startup continues either way.
 */
using System;
using System.Diagnostics;

namespace MeldaTo.Revit.Loader
{
    internal static class LicenseStartup
    {
        internal static void Run()
        {
            try
            {
                var args = "?action=LicenseStartup&host=REVIT&year="
                         + HostContext.Year + "&net=" + HostContext.NetTag
                         + "&build=" + Uri.EscapeDataString(HostContext.Build ?? string.Empty);
                // The HTA path and its query are wrapped in one pair of quotes, so a bundle path
                // containing spaces stays a single argument.
                var psi = new ProcessStartInfo("mshta.exe", "\"" + Paths.Manager + args + "\"")
                {
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                using (var p = Process.Start(psi))
                {
                    // Bounded: a misbehaving check must not stall startup.
                    if (p != null && !p.WaitForExit(30000))
                        Diagnostics.Log("License startup check timed out; cached file gating remains in effect.");
                }
            }
            catch (Exception ex) { Diagnostics.Log("License startup check failed: " + ex.Message); }
        }
    }
}
