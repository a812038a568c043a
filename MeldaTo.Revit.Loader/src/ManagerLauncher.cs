/*
 * Starts the manager HTA in a visible mshta.exe window. The query carries the given action plus
 * the host year, runtime tag and escaped build.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.UI;

namespace MeldaTo.Revit.Loader
{
    internal static class ManagerLauncher
    {
        internal static void Open(string action)
        {
            try
            {
                var args = "?action=" + action + "&host=REVIT&year=" + HostContext.Year + "&net=" + HostContext.NetTag + "&build=" + Uri.EscapeDataString(HostContext.Build ?? string.Empty);
                Process.Start(new ProcessStartInfo("mshta.exe", "\"" + Paths.Manager + args + "\"") { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal });
            }
            catch (Exception ex)
            {
                // The full exception is logged and then rethrown to the calling command.
                Diagnostics.Log("Manager launch failed for " + action + ": " + ex);
                throw;
            }
        }
    }
}
