/*
 * Drives the Revit loader inside the test process through the RevitAPIUI types from the stubs
 * folder. Host builds a UIControlledApplication for a Revit year and hands it to HostContext. The
 * assertions read back tabs, panels, dialogs and the loader's log in the bundle. Commands that
 * open the manager are observed through the mshta executable under stubs/mshta, which writes the
 * URL it receives to a log that WaitForText polls. The bundle is created once, in a static
 * initializer, because the loader resolves Paths.BundleRoot once per process; all tests share it
 * and its log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MeldaTo.Revit.Loader;
using Xunit;

namespace MeldaTo.Tests
{
    public class LoaderTests
    {
        /// <summary>
        /// The loader resolves its bundle once per process; outside a bundle folder that is the
        /// per-user plug-in folder, $XDG_CONFIG_HOME/Autodesk/ApplicationPlugins under Mono.
        /// </summary>
        private static readonly string Bundle = CreateBundle();
        /// <summary>
        /// The loader assembly serves as the DLL that holds the loader's own command classes in the
        /// registry tests.
        /// </summary>
        private static readonly string LoaderDll = typeof(App).Assembly.Location;

        /// <summary>
        /// Must run before anything reads Paths. XDG_CONFIG_HOME is set first, and the assertion
        /// checks that BundleRoot resolved to this folder.
        /// </summary>
        private static string CreateBundle()
        {
            string config = Programs.TempFolder();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            string root = Path.Combine(config, "Autodesk", "ApplicationPlugins", "MeldaTo.bundle");
            Directory.CreateDirectory(Path.Combine(root, "Contents", "Tools"));
            Assert.Equal(root, Paths.BundleRoot);
            return root;
        }

        private static UIControlledApplication Host(string year)
        {
            // The year and the year + ".2" string appear as year=2024 and build=2024.2 in the
            // manager URLs asserted below.
            var application = new UIControlledApplication(new ControlledApplication(year, year + ".2", "24.2.0.63"));
            // Runs on every call, so a test can switch years, as the 2025 manifest test does.
            HostContext.Initialize(application);
            return application;
        }

        /// <summary>
        /// The bundle is shared, so the log also holds entries from earlier tests, and checks on it
        /// use Contains.
        /// </summary>
        private static string Log { get { return File.ReadAllText(Path.Combine(Bundle, "MeldaTo_Log.txt")); } }

        /// <summary>Puts the mshta stand-in on PATH with its own log and returns that log's path.</summary>
        private static string MshtaLog()
        {
            // Walks up from the test output folder to the one holding stubs/mshta/mshta.exe.
            // Reaching the filesystem root without finding it ends in an exception from
            // Path.Combine on null.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "mshta", "mshta.exe"))) dir = Path.GetDirectoryName(dir);
            // Prepended, so this mshta is found before any other on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "mshta") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            string log = Path.Combine(Programs.TempFolder(), "mshta.log");
            Environment.SetEnvironmentVariable("MSHTA_LOG", log);
            return log;
        }

        private static string WaitForText(string path)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, because the URL is written by
            // another process. If the file never appears, ReadAllText throws.
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            return File.ReadAllText(path).Trim();
        }

        [Fact]
        public void StartupOpensTheLicenceStartupAndBuildsTheMeldaToTab()
        {
            string log = MshtaLog();
            var application = Host("2024");
            var app = new App();

            // Here OnStartup stops at the first icon, since Mono lacks WPF.
            app.OnStartup(application);

            // action=LicenseStartup shows that startup opens the manager's licence screen, with
            // the host, year, runtime tag and build from Host("2024").
            Assert.Equal(Paths.Manager + "?action=LicenseStartup&host=REVIT&year=2024&net=NET48&build=2024.2", WaitForText(log));
            // Startup stops at the first icon, yet the tab and both panels exist, so they are
            // created before any icon is loaded.
            Assert.Equal(new[] { "MeldaTo" }, application.Tabs);
            Assert.Equal(new[] { "DLLs", "Manage" }, application.Panels.Select(p => p.Name));
            Assert.Equal(Result.Succeeded, app.OnShutdown(application));
        }

        [Fact]
        public void ToolCatalogKeepsRevitDllToolsForThisHostOnly()
        {
            Host("2024");
            // Only the first two entries should survive. Host and type match in any letter case,
            // and revitYear 0 means any year. The other host, the LISP tool, year 2025 and the
            // NET8 tag are dropped.
            File.WriteAllText(Paths.Settings, @"{ ""tools"": [
                { ""id"": ""keep"", ""host"": ""REVIT"", ""type"": ""DLL"", ""fileName"": ""Keep_2024.dll"", ""relativePath"": ""Tools/Keep.dll"", ""revitYear"": 2024, ""frameworkTag"": ""net48"" },
                { ""id"": ""any-year"", ""host"": ""revit"", ""type"": ""dll"", ""revitYear"": 0 },
                { ""id"": ""autocad"", ""host"": ""ACAD"", ""type"": ""DLL"" },
                { ""id"": ""lisp"", ""host"": ""REVIT"", ""type"": ""LISP"" },
                { ""id"": ""other-year"", ""host"": ""REVIT"", ""type"": ""DLL"", ""revitYear"": 2025 },
                { ""id"": ""other-runtime"", ""host"": ""REVIT"", ""type"": ""DLL"", ""frameworkTag"": ""NET8"" } ] }");

            List<ToolItem> tools = ToolCatalog.Load();

            Assert.Equal(new[] { "keep", "any-year" }, tools.Select(t => t.Id));
            Assert.Equal("Keep_2024.dll", tools[0].FileName);
            Assert.Equal("Tools/Keep.dll", tools[0].RelativePath);
            // The lower-case net48 comes back as NET48, so the tag is stored in upper case.
            Assert.Equal("NET48", tools[0].FrameworkTag);
        }

        [Fact]
        public void ToolCommandsComeFromTheCompanionAddinElseTheFirstCommandOfTheDll()
        {
            Host("2024");
            string testDll = typeof(SampleToolCommand).Assembly.Location;
            // The Application entry is ignored, and a command without a Name shows its
            // FullClassName as its display name.
            File.WriteAllText(Path.Combine(Paths.Contents, "Tools", "Sample.addin"), @"<RevitAddIns>
                <AddIn Type=""Application""><FullClassName>Sample.App</FullClassName></AddIn>
                <AddIn Type=""Command""><Name>Draw walls</Name><FullClassName>Sample.Walls</FullClassName></AddIn>
                <AddIn Type=""Command""><FullClassName>Sample.Doors</FullClassName></AddIn>
            </RevitAddIns>");

            List<RevitCommandItem> fromAddin = ToolCatalog.Commands(new ToolItem { AddinRelativePath = "Tools/Sample.addin" }, testDll);
            // The scanned assembly is the test DLL passed as the second argument. FileName
            // supplies only the display name, and SampleToolCommand must be the first command
            // class found.
            List<RevitCommandItem> fromDll = ToolCatalog.Commands(new ToolItem { FileName = "Sample.dll" }, testDll);

            Assert.Equal(new[] { "Draw walls|Sample.Walls", "Sample.Doors|Sample.Doors" }, fromAddin.Select(c => c.DisplayName + "|" + c.ClassName));
            Assert.Equal(new[] { "Sample.dll|" + typeof(SampleToolCommand).FullName }, fromDll.Select(c => c.DisplayName + "|" + c.ClassName));
        }

        [Fact]
        public void ProxyRegistryKeepsEachCommandsSlotTakesTheLowestFreeAndLogsEachRefusal()
        {
            Host("2024");
            int first, again, second, refused;

            // Registering the same class twice gives the same slot, and a new class takes the
            // lowest free slot: 1, 1, then 2.
            Assert.True(CommandProxyRegistry.TryRegister(LoaderDll, "MeldaTo.Revit.Loader.EmptyCommand", out first));
            Assert.True(CommandProxyRegistry.TryRegister(LoaderDll, "MeldaTo.Revit.Loader.EmptyCommand", out again));
            Assert.True(CommandProxyRegistry.TryRegister(LoaderDll, "MeldaTo.Revit.Loader.AboutCommand", out second));
            Assert.Equal(1, first);
            Assert.Equal(1, again);
            Assert.Equal(2, second);
            Assert.Equal("MeldaTo.Revit.Loader.ProxyCommand02", CommandProxyRegistry.ClassName(second));

            // Refused in turn: a missing DLL, a blank class name, an unknown class, a class that
            // is not a command, and one without a parameterless constructor. Each refusal is
            // logged, as asserted below.
            Assert.False(CommandProxyRegistry.TryRegister(Path.Combine(Bundle, "Missing.dll"), "Sample.Command", out refused));
            Assert.False(CommandProxyRegistry.TryRegister(LoaderDll, " ", out refused));
            Assert.False(CommandProxyRegistry.TryRegister(LoaderDll, "MeldaTo.Revit.Loader.NoSuchCommand", out refused));
            Assert.False(CommandProxyRegistry.TryRegister(LoaderDll, "MeldaTo.Revit.Loader.ManagerCommand", out refused));
            Assert.False(CommandProxyRegistry.TryRegister(typeof(SampleToolCommand).Assembly.Location, typeof(SampleToolCommand.WithoutDefaultConstructor).FullName, out refused));
            // The loader's 64 proxy classes are commands too: registering them fills every slot.
            for (int slot = 1; slot <= 64; slot++)
                CommandProxyRegistry.TryRegister(LoaderDll, CommandProxyRegistry.ClassName(slot), out refused);
            // Slots 1 and 2 are held, so ProxyCommand01 to 62 fill slots 3 to 64. ProxyCommand63
            // and 64 find no free slot, so the last refused value is 0.
            Assert.Equal(0, refused);
            // A class that already holds a slot keeps it even when every slot is full:
            // AboutCommand still gets 2.
            Assert.True(CommandProxyRegistry.TryRegister(LoaderDll, "MeldaTo.Revit.Loader.AboutCommand", out again));
            Assert.Equal(2, again);

            Assert.Contains("Skipped Revit command because its DLL was not found", Log);
            Assert.Contains("Skipped Revit command because FullClassName is empty", Log);
            Assert.Contains("Skipped Revit command because FullClassName was not found: MeldaTo.Revit.Loader.NoSuchCommand", Log);
            Assert.Contains("Skipped invalid Revit command: MeldaTo.Revit.Loader.ManagerCommand does not implement IExternalCommand.", Log);
            Assert.Contains("has no parameterless constructor.", Log);
            Assert.Contains("No free Revit proxy command slot is available for MeldaTo.Revit.Loader.ProxyCommand64.", Log);
        }

        [Fact]
        public void ProxyCommandWithoutProLicenceIsCancelled()
        {
            Host("2024");
            // A fresh data folder holds no stored token, so the command has to go online.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Programs.TempFolder());
            using (var server = new RefusingLicenseServer())
            {
                // Places LicenseGuard in the bundle's Contents/Manager folder, where the proxy
                // runs it, as the logged exit code 1 shows.
                Programs.LicenseGuardIn(Path.Combine(Paths.Contents, "Manager"), server.Url);
                string message = "";

                // The refused refresh exits 1, so the proxy is cancelled and reports the Pro
                // requirement through message.
                Assert.Equal(Result.Cancelled, new ProxyCommand01().Execute(new ExternalCommandData(), ref message, new ElementSet()));
                Assert.Equal("MeldaTo requires a valid Pro license to run DLL tools.", message);
                Assert.Contains("Online license verification returned 1: Trial | This licence server stand-in issues no licence.", Log);
            }
        }

        [Fact]
        public void ManagerCommandOpensTheManagerThroughMshta()
        {
            string log = MshtaLog();
            Host("2024");
            string message = "";

            // Succeeded only means the manager process was started; the URL is checked through the
            // mshta log.
            Assert.Equal(Result.Succeeded, new AddCommand().Execute(new ExternalCommandData(), ref message, new ElementSet()));
            Assert.Equal(Paths.Manager + "?action=Add&host=REVIT&year=2024&net=NET48&build=2024.2", WaitForText(log));
        }

        [Fact]
        public void EmptyCommandShowsTheNoLoadedDllDialog()
        {
            string message = "";
            // TaskDialog.Shown is static and shared by every test, so it is cleared first.
            TaskDialog.Shown.Clear();

            Assert.Equal(Result.Succeeded, new EmptyCommand().Execute(new ExternalCommandData(), ref message, new ElementSet()));
            Assert.Equal(new[] { "MeldaTo: No Loaded DLL" }, TaskDialog.Shown);
        }

        [Fact]
        public void HostContextFor2025PointsTheManifestAtTheRuntimesLoaderOnlyWhenItExists()
        {
            string yearRoot = Path.Combine(Paths.Contents, "Revit", "2025");
            string manifest = Path.Combine(yearRoot, "MeldaTo.Revit.2025.addin");
            Directory.CreateDirectory(yearRoot);
            // The manifest starts out naming the generic loader DLL.
            File.WriteAllText(manifest, "<RevitAddIns><AddIn Type=\"Application\"><Assembly>.\\MeldaTo.Revit.Loader.dll</Assembly><FullClassName>MeldaTo.Revit.Loader.App</FullClassName></AddIn></RevitAddIns>");

            // Without a year-specific loader file, initialising leaves the manifest unchanged.
            Host("2025");
            Assert.Contains("<Assembly>.\\MeldaTo.Revit.Loader.dll</Assembly>", File.ReadAllText(manifest));

            // An empty file is enough: only its existence matters, and the next initialisation
            // points the Assembly element at it.
            File.WriteAllText(Path.Combine(yearRoot, "MeldaTo.Revit.Loader.2025.NET48.v100fixed.dll"), "");
            Host("2025");
            Assert.Contains("<Assembly>.\\MeldaTo.Revit.Loader.2025.NET48.v100fixed.dll</Assembly>", File.ReadAllText(manifest));
        }
    }
}
