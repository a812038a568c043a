/*
 * Installs the plugin bundle that is embedded in this executable as a zip resource into the
 * per-user plugins folder. InstallAsync runs Install on a thread-pool thread. Install opens the
 * payload and checks that every entry lies under the bundle folder and that PackageContents.xml is
 * present. It then extracts the bundle into a uniquely named staging folder beside the target,
 * deletes the old bundle and moves the staging folder into its place. Each stage is held for a
 * minimum time from InstallerSettings and reported through IProgress. On failure the error is
 * logged, the staging folder is removed and the exception is rethrown.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;


namespace BriraLin
{
    /// <summary>
    /// Returned on success with the bundle folder name and the full path the bundle was moved to.
    /// </summary>
    internal sealed record InstallResult(string BundleName, string InstallPath);

    /// <summary>
    /// Percent rises from 10 to 100 across Install. DurationMs carries the stage's minimum hold
    /// time, or a fixed 120 to 150 ms for updates inside a stage.
    /// </summary>
    internal readonly record struct InstallProgress(int Percent, string Message, int DurationMs);

    internal static class InstallerEngine
    {
        /// <summary>
        /// Entry names are compared only after NormalizeEntryName, so the prefix uses a forward
        /// slash. For example, "MeldaTo.bundle/Contents/a.dll" starts with it.
        /// </summary>
        private const string BundlePrefix = $"{InstallerSettings.BundleFolderName}/";

        public static string PluginsRoot => InstallerSettings.PluginsRoot;

        /// <summary>
        /// Returns the display names of the listed host applications that have at least one running
        /// process, or an empty list when none are found.
        /// </summary>
        public static IReadOnlyList<string> GetRunningAutodeskApplications()
        {
            // Keys are process names without the .exe extension, as GetProcessesByName expects;
            // values are the names shown to the user.
            var applications = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["acad"] = "AutoCAD / Civil 3D",
                ["Revit"] = "Revit",
                ["roamer"] = "Navisworks",
            };

            var running = new List<string>();
            foreach (var app in applications)
            {
                try
                {
                    // A failed lookup skips only this one application, and the remaining entries
                    // are still checked.
                    if (Process.GetProcessesByName(app.Key).Length > 0)
                    {
                        running.Add(app.Value);
                    }
                }
                catch
                {
                    // If the process list is temporarily unavailable, installation can still continue.
                }
            }

            return running.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public static async Task<InstallResult> InstallAsync(IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            // Because the token is also passed to Task.Run, a token cancelled before the work
            // starts yields a cancelled task without Install running; after that, Install checks
            // the token itself.
            return await Task.Run(() => Install(progress, cancellationToken), cancellationToken);
        }

        private static InstallResult Install(IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
        {
            Log("Installation started.");

            var stage = new Stopwatch();
            stage.Restart();
            progress?.Report(new InstallProgress(10, "Preparing installation...", InstallerSettings.StagePrepareMs));

            Directory.CreateDirectory(PluginsRoot);

            // The archive owns the resource stream (leaveOpen is false), so both are disposed
            // together when Install returns or throws.
            using var payload = OpenPayloadResource();
            using var archive = new ZipArchive(payload, ZipArchiveMode.Read, leaveOpen: false);

            // The hold is measured from the stopwatch restart, so the time spent opening the
            // archive counts toward StagePrepareMs.
            HoldStage(stage, InstallerSettings.StagePrepareMs, cancellationToken);

            stage.Restart();
            progress?.Report(new InstallProgress(25, "Verifying installation package...", InstallerSettings.StageVerifyMs));
            // Validation runs before anything is written under the target, so an invalid package
            // leaves the existing bundle untouched.
            ValidatePayload(archive);

            var bundleName = InstallerSettings.BundleFolderName;
            var targetPath = Path.Combine(PluginsRoot, bundleName);
            // The GUID in "N" format is 32 hex digits without dashes, which makes the name unique
            // for each run. Keeping the staging folder under PluginsRoot puts it on the same
            // volume as the target, which Directory.Move requires.
            var stagingPath = Path.Combine(PluginsRoot, $".{bundleName}.installing.{Guid.NewGuid():N}");

            if (Directory.Exists(stagingPath))
            {
                DeleteDirectoryRobust(stagingPath);
            }

            Directory.CreateDirectory(stagingPath);

            try
            {
                // This hold is inside the try, so a cancellation during it still removes the empty
                // staging folder.
                HoldStage(stage, InstallerSettings.StageVerifyMs, cancellationToken);
                ExtractBundleToStaging(archive, stagingPath, progress, cancellationToken);

                // ValidatePayload only saw the entry name; this confirms that the file was
                // actually written to the staging folder.
                if (!File.Exists(Path.Combine(stagingPath, "PackageContents.xml")))
                {
                    throw new InvalidDataException("The installation package is incomplete. PackageContents.xml is missing from MeldaTo.bundle.");
                }

                // This is the last cancellation point: the previous bundle is still in place, and
                // once it is removed the remaining stages run to the end.
                cancellationToken.ThrowIfCancellationRequested();

                // Keep the existing bundle untouched until the replacement is fully staged and verified.
                stage.Restart();
                progress?.Report(new InstallProgress(75, "Removing the previous MeldaTo version...", InstallerSettings.StageRemoveMs));

                if (Directory.Exists(targetPath))
                {
                    Log("Deleting existing bundle folder.");
                    DeleteDirectoryRobust(targetPath);
                }

                // From here on, holds receive CancellationToken.None and ignore the caller's
                // token, which is what keeps the remaining stages running.
                HoldStage(stage, InstallerSettings.StageRemoveMs, CancellationToken.None);

                stage.Restart();
                progress?.Report(new InstallProgress(90, "Installing MeldaTo tools...", InstallerSettings.StageInstallMs));
                // Renaming within the same parent folder moves the whole staged tree in one step,
                // right after the old bundle is deleted.
                Directory.Move(stagingPath, targetPath);
                HoldStage(stage, InstallerSettings.StageInstallMs, CancellationToken.None);

                stage.Restart();
                progress?.Report(new InstallProgress(100, "Finalizing installation...", InstallerSettings.StageFinalizeMs));
                // Checks the file again at its final location after the move.
                if (!File.Exists(Path.Combine(targetPath, "PackageContents.xml")))
                {
                    throw new IOException("Installation could not be verified. Please close all Autodesk applications and run the installer again.");
                }

                // Registration runs only after the bundle has been verified in place. If it
                // throws, the bundle has already moved, so the staging cleanup below finds nothing
                // to delete.
                UninstallManager.Register();
                HoldStage(stage, InstallerSettings.StageFinalizeMs, CancellationToken.None);

                Log("Installation completed successfully.");
                // A second report at 100 percent swaps the message once the finalize hold has
                // finished.
                progress?.Report(new InstallProgress(100, "Installation completed successfully.", 150));
                return new InstallResult(bundleName, targetPath);
            }
            catch (Exception ex)
            {
                // ex.ToString() includes the exception type, message and stack trace.
                Log($"ERROR: {ex}");
                // A cleanup error is only logged, so the exception rethrown below is still the
                // original one.
                try
                {
                    if (Directory.Exists(stagingPath))
                    {
                        DeleteDirectoryRobust(stagingPath);
                    }
                }
                catch (Exception cleanupEx)
                {
                    Log($"Staging cleanup error: {cleanupEx}");
                }

                // A bare throw keeps the original stack trace. An OperationCanceledException from
                // the token also passes through here.
                throw;
            }
        }

        private static Stream OpenPayloadResource()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when no resource has this exact name; that
            // case becomes an InvalidOperationException.
            return assembly.GetManifestResourceStream(InstallerSettings.PayloadResourceName)
                ?? throw new InvalidOperationException("The installation package is missing from this installer.");
        }

        /// <summary>
        /// Sleeps in slices of at most 40 ms until the stopwatch reaches minimumMs, checking the
        /// token between slices. For example, a 1200 ms minimum with 1170 ms elapsed sleeps 30 ms
        /// once. If the work already took longer than the minimum, the method returns at once.
        /// </summary>
        private static void HoldStage(Stopwatch stage, int minimumMs, CancellationToken cancellationToken)
        {
            while (stage.ElapsedMilliseconds < minimumMs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(Math.Min(Math.Max((int)(minimumMs - stage.ElapsedMilliseconds), 1), 40));
            }
        }

        /// <summary>
        /// Accepts only entries named exactly as the bundle folder, the bundle folder with a
        /// trailing slash, or paths under it. Names are compared without regard to case, after
        /// normalising. A single other entry, such as "readme.txt" at the root, rejects the whole
        /// package.
        /// </summary>
        private static void ValidatePayload(ZipArchive archive)
        {
            if (archive.Entries.Count == 0)
            {
                throw new InvalidDataException("The installation package is empty.");
            }

            var hasPackageContents = false;

            foreach (var entry in archive.Entries)
            {
                var normalizedName = NormalizeEntryName(entry.FullName);
                if (normalizedName.Length == 0)
                {
                    continue;
                }

                var isBundleRoot = normalizedName.Equals(InstallerSettings.BundleFolderName, StringComparison.OrdinalIgnoreCase)
                    || normalizedName.Equals(BundlePrefix, StringComparison.OrdinalIgnoreCase);
                var isBundleContent = normalizedName.StartsWith(BundlePrefix, StringComparison.OrdinalIgnoreCase);

                if (!isBundleRoot && !isBundleContent)
                {
                    throw new InvalidDataException($"The installation package is not valid. Only the '{InstallerSettings.BundleFolderName}' folder is allowed at its root.");
                }

                // PackageContents.xml must sit directly in the bundle folder; a copy in a
                // subfolder does not count.
                if (normalizedName.Equals($"{InstallerSettings.BundleFolderName}/PackageContents.xml", StringComparison.OrdinalIgnoreCase))
                {
                    hasPackageContents = true;
                }
            }

            if (!hasPackageContents)
            {
                throw new InvalidDataException("The installation package is not valid. PackageContents.xml is missing.");
            }
        }

        /// <summary>
        /// Writes each entry under the bundle folder into stagingPath with the folder prefix
        /// removed. File k of n is not finished before k/n of StageExtractMs has passed, and
        /// progress is reported from 25 to 65 percent.
        /// </summary>
        private static void ExtractBundleToStaging(
            ZipArchive archive,
            string stagingPath,
            IProgress<InstallProgress>? progress,
            CancellationToken cancellationToken)
        {
            var bundleEntries = archive.Entries
                .Where(entry => NormalizeEntryName(entry.FullName).StartsWith(BundlePrefix, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Directory entries have an empty Name, because their full name ends in a slash, so
            // they are not counted as files.
            var totalFiles = bundleEntries.Count(entry => !string.IsNullOrEmpty(entry.Name));
            if (totalFiles == 0)
            {
                throw new InvalidDataException("The installation package does not contain any MeldaTo files.");
            }

            // The trailing separator keeps the prefix check from accepting a sibling folder whose
            // name only starts with the staging folder's name.
            var stagingRoot = Path.GetFullPath(stagingPath) + Path.DirectorySeparatorChar;
            var extractStage = Stopwatch.StartNew();
            var filesExtracted = 0;
            var lastProgressPercent = 25;

            progress?.Report(new InstallProgress(25, "Extracting MeldaTo files...", 150));

            foreach (var entry in bundleEntries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var normalizedName = NormalizeEntryName(entry.FullName);
                // Removes the bundle prefix and any extra slashes; the bundle root entry leaves an
                // empty path and is skipped.
                var relativePath = normalizedName[BundlePrefix.Length..].TrimStart('/');
                if (relativePath.Length == 0)
                {
                    continue;
                }

                // GetFullPath resolves ".." segments, so an entry such as "X.bundle/../../x.dll"
                // resolves outside stagingRoot and the whole install is rejected. A rooted
                // relativePath makes Path.Combine drop stagingPath and is rejected the same way.
                var destination = Path.GetFullPath(Path.Combine(stagingPath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
                if (!destination.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The installation package contains an unsafe entry and was rejected.");
                }

                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }

                var destinationDirectory = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                // FileMode.Create overwrites a file that an earlier duplicate entry already wrote,
                // so the last entry wins.
                using (var input = entry.Open())
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    input.CopyTo(output);
                }

                filesExtracted++;
                var fileProgress = (double)filesExtracted / totalFiles;
                // With 3000 ms and 4 files, the first file sets minimumElapsedMs to 750. If 200 ms
                // have elapsed, the loop below waits 550 ms.
                var minimumElapsedMs = (int)Math.Round(InstallerSettings.StageExtractMs * fileProgress);
                var wait = (int)(minimumElapsedMs - extractStage.ElapsedMilliseconds);
                // wait is reduced by the requested sleep rather than measured again, and a sleep
                // can run longer than requested, so the real pause can exceed wait.
                while (wait > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var pauseMs = Math.Min(Math.Max(wait, 1), 40);
                    Thread.Sleep(pauseMs);
                    wait -= pauseMs;
                }

                // Maps 0 to 1 onto 25 to 65, so 4 files report 35, 45, 55 and 65. Only rising
                // values are sent, which keeps many small files from repeating the same percent.
                var reportedProgress = 25 + (int)Math.Round(40.0 * fileProgress);
                if (reportedProgress > lastProgressPercent)
                {
                    lastProgressPercent = reportedProgress;
                    progress?.Report(new InstallProgress(reportedProgress, "Extracting MeldaTo files...", 140));
                }
            }

            HoldStage(extractStage, InstallerSettings.StageExtractMs, cancellationToken);
            // Ends the extract stage at 65, and Install continues from there with 75.
            progress?.Report(new InstallProgress(65, "Extracting MeldaTo files...", 120));
        }

        /// <summary>
        /// Accepts backslashes and a leading slash: "\MeldaTo.bundle\a.dll" becomes
        /// "MeldaTo.bundle/a.dll".
        /// </summary>
        private static string NormalizeEntryName(string name) => name.Replace('\\', '/').TrimStart('/');

        /// <summary>
        /// Clears attributes such as read-only on every file and subfolder, because
        /// Directory.Delete fails on read-only files. Errors while clearing attributes are ignored,
        /// but the final Delete still throws if anything cannot be removed.
        /// </summary>
        internal static void DeleteDirectoryRobust(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                catch
                {
                }
            }

            foreach (var directory in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories)
                .OrderByDescending(p => p.Length))
            {
                try
                {
                    File.SetAttributes(directory, FileAttributes.Normal);
                }
                catch
                {
                }
            }

            Directory.Delete(path, recursive: true);
        }

        /// <summary>
        /// Appends a line stamped with local time to the installer log and creates its folder if
        /// needed. Any failure, such as a locked file, is swallowed so that logging cannot
        /// interrupt an install.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                var logPath = InstallerSettings.InstallerLogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
