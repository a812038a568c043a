/*
 * Dispatches on the command line. The /uninstall match ignores letter case and position among the
 * arguments, and a removal failure becomes an error box instead of an unhandled exception.
 */
namespace BriraLin
{
    internal static class Program
    {
        /// <summary>
        /// Shows the installer window; started with /uninstall, removes the installation instead.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            if (!args.Any(arg => string.Equals(arg, "/uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                Application.Run(new InstallerForm());
                return;
            }

            try
            {
                // The uninstall entry that UninstallManager.Register writes starts this executable
                // with /uninstall, which leads here.
                UninstallManager.Uninstall();
                MessageBox.Show($"{InstallerSettings.ProductDisplayName} was removed.", InstallerSettings.ProductDisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{InstallerSettings.ProductDisplayName} could not be removed: {ex.Message}", InstallerSettings.ProductDisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
