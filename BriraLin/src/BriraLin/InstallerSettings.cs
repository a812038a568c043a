/*
 * Holds the constants and per-user paths used by the installer engine and the uninstall flow:
 * product metadata, the bundle and embedded resource names, the uninstall registry key, minimum
 * stage durations, and folders under the roaming and local application data directories.
 */
namespace BriraLin
{
    /// <summary>
    /// Central installation settings. Change product metadata here when adopting the
    /// installer for another product: the MeldaTo-specific values are isolated from the
    /// generic installation and uninstall flow.
    /// </summary>
    internal static class InstallerSettings
    {
        public const string ProductName = "MeldaTo";
        public const string ProductDisplayName = "MeldaTo Autodesk Tools";
        public const string ProductVersion = "1.0.0";
        public const string Publisher = "MeldaTo";
        public const string SupportEmail = "support@tools-vendor.example";
        public const string Website = "https://tools-vendor.example/";
        public const string BundleFolderName = "MeldaTo.bundle";
        /// <summary>
        /// Must match the manifest name of the embedded zip; otherwise OpenPayloadResource throws.
        /// </summary>
        public const string PayloadResourceName = "BriraLin.Payload.zip";
        public const string LogoResourceName = "BriraLin.Logo.png";
        /// <summary>
        /// The path is relative to a registry hive, so it has no root key.
        /// </summary>
        public const string UninstallRegistryPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MeldaToAutodeskTools";

        // Keep each installer stage visible for at least this long.
        public const int StagePrepareMs = 1200;
        /// <summary>
        /// Together the stage minimums make an install take at least 10 seconds: 1200 + 1500 + 3000
        /// + 1300 + 1500 + 1500 = 10000 ms.
        /// </summary>
        public const int StageVerifyMs = 1500;
        public const int StageExtractMs = 3000;
        public const int StageRemoveMs = 1300;
        public const int StageInstallMs = 1500;
        public const int StageFinalizeMs = 1500;

        /// <summary>
        /// Built on each access from the roaming application data folder of the current user.
        /// </summary>
        public static string PluginsRoot =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Autodesk",
                "ApplicationPlugins");

        public static string UninstallerDirectory =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "MeldaTo",
                "Setup");

        public static string UninstallerPath =>
            System.IO.Path.Combine(UninstallerDirectory, "MeldaTo_Uninstall.exe");

        /// <summary>
        /// The log lives under local application data, outside the plugins folder, so it survives
        /// deleting the bundle.
        /// </summary>
        public static string InstallerLogPath =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "MeldaTo",
                "Installer.log");
    }
}
