/*
 * Writes and removes the per-user uninstall entry under HKEY_CURRENT_USER. Register copies the
 * running executable to InstallerSettings.UninstallerPath and records the bundle folder as its
 * location. Uninstall deletes that folder and then the registry key. Both methods log through
 * InstallerEngine.Log.
 */
using System.Reflection;
using Microsoft.Win32;

namespace BriraLin
{
    /// <summary>
    /// The Windows uninstall entry: a copy of the installer that removes the bundle when started
    /// with /uninstall.
    /// </summary>
    internal static class UninstallManager
    {
        /// <summary>
        /// Computed on each use from InstallerSettings, so Register's InstallLocation and
        /// Uninstall's target are always the same folder.
        /// </summary>
        private static string BundlePath => Path.Combine(InstallerSettings.PluginsRoot, InstallerSettings.BundleFolderName);

        public static void Register()
        {
            Directory.CreateDirectory(InstallerSettings.UninstallerDirectory);
            // Overwriting lets a repeated install replace an earlier uninstaller copy.
            File.Copy(Assembly.GetExecutingAssembly().Location, InstallerSettings.UninstallerPath, overwrite: true);

            using var key = Registry.CurrentUser.CreateSubKey(InstallerSettings.UninstallRegistryPath);
            key.SetValue("DisplayName", InstallerSettings.ProductDisplayName);
            key.SetValue("DisplayVersion", InstallerSettings.ProductVersion);
            key.SetValue("Publisher", InstallerSettings.Publisher);
            key.SetValue("InstallLocation", BundlePath);
            // The path is quoted so it still runs when it contains spaces. The /uninstall switch
            // sends the copy to the removal branch of Main.
            key.SetValue("UninstallString", $"\"{InstallerSettings.UninstallerPath}\" /uninstall");
            key.SetValue("URLInfoAbout", InstallerSettings.Website);
            key.SetValue("HelpLink", InstallerSettings.SupportEmail);
            InstallerEngine.Log("Uninstall entry registered.");
        }

        /// <summary>
        /// Removes the installed bundle and the uninstall entry; a failure is logged and rethrown.
        /// </summary>
        public static void Uninstall()
        {
            InstallerEngine.Log("Uninstall started.");
            try
            {
                // The bundle is deleted first, so if that throws the registry entry stays and the
                // uninstall can be tried again.
                InstallerEngine.DeleteDirectoryRobust(BundlePath);
                // With throwOnMissingSubKey false, a repeated uninstall still succeeds when the
                // entry is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(InstallerSettings.UninstallRegistryPath, throwOnMissingSubKey: false);
            }
            catch (Exception ex)
            {
                InstallerEngine.Log($"Uninstall ERROR: {ex}");
                throw;
            }
            InstallerEngine.Log("Uninstall completed.");
        }
    }
}
