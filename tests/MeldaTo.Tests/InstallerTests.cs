/*
 * Runs InstallerEngine and UninstallManager against temporary folders. The constructor points
 * XDG_CONFIG_HOME and XDG_DATA_HOME at fresh folders, so under Mono the plug-in root and the
 * uninstaller land there and not in the user's profile. Recorder captures every reported percent
 * and can act at a chosen one, which is how the cancellation tests pick the step at which to
 * cancel. Payload rules that the embedded archive never breaks are reached by reflection, using
 * zip archives built in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BriraLin;
using Microsoft.Win32;
using Xunit;

namespace MeldaTo.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own configuration
        /// folder.
        /// </summary>
        private readonly string _config = Programs.TempFolder();

        public InstallerTests()
        {
            // ApplicationData and LocalApplicationData under Mono.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Programs.TempFolder());
        }

        /// <summary>
        /// Must match where InstallerSettings places the bundle, since the assertions compare
        /// InstallPath and the registry's InstallLocation with it.
        /// </summary>
        private string BundlePath { get { return Path.Combine(_config, "Autodesk", "ApplicationPlugins", "MeldaTo.bundle"); } }

        private sealed class Recorder : IProgress<InstallProgress>
        {
            internal readonly List<int> Percents = new List<int>();
            /// <summary>
            /// Does nothing by default; the cancellation tests replace it to cancel at a given
            /// percent.
            /// </summary>
            internal Action<InstallProgress> OnReport = delegate { };
            public void Report(InstallProgress value) { Percents.Add(value.Percent); OnReport(value); }
        }

        [Fact]
        public async Task InstallPutsTheEmbeddedBundleInThePluginFolderAndRegistersTheUninstaller()
        {
            var progress = new Recorder();

            InstallResult result = await InstallerEngine.InstallAsync(progress);

            Assert.Equal(BundlePath, result.InstallPath);
            Assert.True(File.Exists(Path.Combine(BundlePath, "PackageContents.xml")));
            Assert.True(File.Exists(Path.Combine(BundlePath, "Contents", "Revit", "2024", "MeldaTo.Revit.2024.addin")));
            // The last report must be 100, and the sequence must never go down, which is checked
            // by comparing it with its sorted copy.
            Assert.Equal(100, progress.Percents.Last());
            Assert.Equal(progress.Percents.OrderBy(p => p), progress.Percents);
            Assert.True(File.Exists(InstallerSettings.UninstallerPath));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InstallerSettings.UninstallRegistryPath))
            {
                // The quoted path followed by /uninstall is exactly what Register writes.
                Assert.Equal("\"" + InstallerSettings.UninstallerPath + "\" /uninstall", key.GetValue("UninstallString"));
                Assert.Equal(BundlePath, key.GetValue("InstallLocation"));
            }

            // Installing again replaces the bundle.
            File.WriteAllText(Path.Combine(BundlePath, "left-over.txt"), "");
            // Called without a progress reporter or token. The left-over file must disappear, so a
            // reinstall replaces the folder instead of copying over it.
            await InstallerEngine.InstallAsync();
            Assert.False(File.Exists(Path.Combine(BundlePath, "left-over.txt")));
            Assert.True(File.Exists(Path.Combine(BundlePath, "PackageContents.xml")));
        }

        [Fact]
        public async Task AnAlreadyCancelledInstallInstallsNothing()
        {
            // A token that is already cancelled must throw before anything is written.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => InstallerEngine.InstallAsync(null, new CancellationToken(true)));
            Assert.False(Directory.Exists(BundlePath));
        }

        [Fact]
        public async Task AnInstallCancelledWhileVerifyingLeavesNothingBehind()
        {
            var cancellation = new CancellationTokenSource();
            var progress = new Recorder();
            // Cancelling at 25 percent, during verification, must leave the plug-in root empty,
            // with no partial bundle or staging folder left behind.
            progress.OnReport = p => { if (p.Percent == 25) cancellation.Cancel(); };

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => InstallerEngine.InstallAsync(progress, cancellation.Token));
            // GetFileSystemEntries throws when the folder is missing, so this also requires
            // PluginsRoot to exist by then.
            Assert.Empty(Directory.GetFileSystemEntries(InstallerSettings.PluginsRoot));
        }

        [Fact]
        public async Task AnInstallCancelledOnceThePreviousBundleIsRemovedStillCompletesAndRegisters()
        {
            Directory.CreateDirectory(BundlePath);
            File.WriteAllText(Path.Combine(BundlePath, "PackageContents.xml"), "previous version");
            var cancellation = new CancellationTokenSource();
            var progress = new Recorder();
            // At 75 percent the previous bundle is already removed, so the install finishes
            // instead of throwing. The call returns a result, and the entry is registered.
            progress.OnReport = p => { if (p.Percent == 75) cancellation.Cancel(); };

            InstallResult result = await InstallerEngine.InstallAsync(progress, cancellation.Token);

            Assert.Equal(BundlePath, result.InstallPath);
            Assert.True(File.Exists(Path.Combine(BundlePath, "Contents", "Revit", "2024", "MeldaTo.Revit.2024.addin")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InstallerSettings.UninstallRegistryPath))
                Assert.Equal(BundlePath, key.GetValue("InstallLocation"));
        }

        [Fact]
        public void UninstallRemovesTheBundleAndItsEntry()
        {
            // Register is called directly, so the test needs only a folder to delete.
            Directory.CreateDirectory(Path.Combine(BundlePath, "Contents"));
            UninstallManager.Register();

            UninstallManager.Uninstall();

            Assert.False(Directory.Exists(BundlePath));
            // OpenSubKey returns null for an absent key, which shows the whole tree was removed.
            Assert.Null(Registry.CurrentUser.OpenSubKey(InstallerSettings.UninstallRegistryPath));
        }

        /// <summary>
        /// The embedded payload can't be swapped, so the payload rules are reached by reflection.
        /// </summary>
        [Fact]
        public void PayloadMustHoldOnlyTheBundleWithPackageContentsAndNoEscapingEntry()
        {
            // ValidatePayload must refuse an archive holding any folder besides MeldaTo.bundle, a
            // bundle without PackageContents.xml, and an empty archive.
            Assert.Contains("Only the 'MeldaTo.bundle' folder", Reject("ValidatePayload", "MeldaTo.bundle/PackageContents.xml", "Other/readme.txt"));
            Assert.Contains("PackageContents.xml is missing", Reject("ValidatePayload", "MeldaTo.bundle/Contents/a.dll"));
            Assert.Contains("is empty", Reject("ValidatePayload"));
            // An entry that climbs out with ../ must be refused by the extraction step itself,
            // even though the manifest is present.
            Assert.Contains("unsafe entry", Reject("ExtractBundleToStaging", "MeldaTo.bundle/PackageContents.xml", "MeldaTo.bundle/../../escaped.txt"));
        }

        private static string Reject(string check, params string[] entries)
        {
            // Written with leaveOpen set, so the same stream can be rewound and reopened for
            // reading.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (string entry in entries)
                    using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write("x");
            zip.Position = 0;
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Read))
            {
                MethodInfo method = typeof(InstallerEngine).GetMethod(check, BindingFlags.NonPublic | BindingFlags.Static);
                // For ExtractBundleToStaging the extra arguments are a temporary folder, null and
                // CancellationToken.None, matching its private parameter list.
                object[] arguments = check == "ValidatePayload" ? new object[] { archive } : new object[] { archive, Programs.TempFolder(), null, CancellationToken.None };
                // Reflection wraps the thrown exception in TargetInvocationException. The inner
                // exception must be an InvalidDataException, whose message is returned for the
                // Contains checks.
                var error = Assert.Throws<TargetInvocationException>(() => method.Invoke(null, arguments));
                return Assert.IsType<InvalidDataException>(error.InnerException).Message;
            }
        }
    }
}
