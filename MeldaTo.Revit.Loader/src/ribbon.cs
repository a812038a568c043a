/*
 * Builds the MeldaTo ribbon tab in Revit and fills its DLLs panel from the tool list in the
 * settings file. Initialize creates the panels and must run first, because Refresh returns early
 * while the DLLs panel is unset. RibbonHost remembers the settings file's last write time and
 * rebuilds only when it changes. On each rebuild, ToolCatalog.Load reads the filtered tool entries
 * and Commands picks each tool's commands, from its companion .addin or from the DLL. ShowTool
 * then registers a proxy for each command and creates or reuses a ribbon item for it. Created
 * items are cached in a shared dictionary and are hidden or shown rather than recreated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using MeldaTo.Shared;

namespace MeldaTo.Revit.Loader
{
    // A DLL tool entry read from the settings file.
    internal sealed class ToolItem
    {
        internal string Id { get; set; }
        internal string FileName { get; set; }
        internal string RelativePath { get; set; }
        internal string IconRelativePath { get; set; }
        internal string AddinRelativePath { get; set; }
        internal string FrameworkTag { get; set; }
    }

    internal static class RibbonHost
    {
        /// <summary>
        /// Cache of every ribbon item created so far. The key combines the tool id, the DLL path
        /// and the command class names, so an item is reused only when all three are unchanged.
        /// </summary>
        private static readonly Dictionary<string, RibbonItem> Items = new Dictionary<string, RibbonItem>();
        private static RibbonPanel _dllPanel;
        /// <summary>
        /// Last write time of the settings file that has been processed. MinValue also stands for a
        /// missing file, so a file that is still missing causes no refresh.
        /// </summary>
        private static DateTime _stamp = DateTime.MinValue;

        internal static void Initialize(UIControlledApplication app)
        {
            // The tab may already exist; never depend on a successful create call.
            try { app.CreateRibbonTab("MeldaTo"); } catch { }

            // The DLLs panel is created before Refresh runs, since Refresh and ShowTool add their
            // buttons to it.
            _dllPanel = app.CreateRibbonPanel("MeldaTo", "DLLs");
            RibbonPanel manage = app.CreateRibbonPanel("MeldaTo", "Manage");
            AddManagePair(manage, "Add", typeof(AddCommand), "MeldaTo_Add.bmp", "Remove", typeof(RemoveCommand), "MeldaTo_Remove.bmp");
            AddManagePair(manage, "Update", typeof(UpdateCommand), "MeldaTo_Update.bmp", "Settings", typeof(SettingsCommand), "MeldaTo_Settings.bmp");

            MeldaTo.Shared.RibbonLayout.Start(false);
            Refresh(true);
        }

        /// <summary>
        /// Cheap polling entry point: it compares the settings file's write time with the stored
        /// stamp and rebuilds only on a difference. Errors are logged, not thrown.
        /// </summary>
        internal static void RefreshIfChanged()
        {
            try
            {
                DateTime now = File.Exists(Paths.Settings) ? File.GetLastWriteTimeUtc(Paths.Settings) : DateTime.MinValue;
                if (now != _stamp) Refresh(false);
            }
            catch (Exception ex) { Diagnostics.Log("Ribbon change check failed: " + ex); }
        }

        private static void Refresh(bool force)
        {
            if (_dllPanel == null) return;
            try
            {
                DateTime now = File.Exists(Paths.Settings) ? File.GetLastWriteTimeUtc(Paths.Settings) : DateTime.MinValue;
                // A forced refresh ignores the stamp. The stamp is updated before loading, so a
                // settings file that fails to parse is not retried until it changes again.
                if (!force && now == _stamp) return;
                _stamp = now;

                // Every cached item is hidden first, and only tools still listed are shown again.
                // Tools removed from settings therefore disappear without their items being
                // deleted.
                foreach (RibbonItem item in Items.Values)
                    item.Visible = false;

                int shown = 0;
                foreach (ToolItem tool in ToolCatalog.Load())
                    shown += ShowTool(tool);

                Diagnostics.Log("Ribbon refreshed with " + shown + " Revit DLL icon(s).");
            }
            catch (Exception ex) { Diagnostics.Log("Ribbon refresh failed: " + ex); }
        }

        /// <summary>
        /// Returns 1 when a ribbon item for the tool is visible after the call, and 0 when the DLL
        /// is missing or no command could be mapped.
        /// </summary>
        private static int ShowTool(ToolItem tool)
        {
            string path = Paths.ToolPath(tool.RelativePath);
            if (!File.Exists(path))
            {
                Diagnostics.Log("Tool DLL not found: " + path);
                return 0;
            }

            List<RevitCommandItem> commands = ToolCatalog.Commands(tool, path);
            // The loop runs backwards so that RemoveAt on a failed mapping does not shift the
            // commands not yet visited.
            for (int i = commands.Count - 1; i >= 0; i--)
            {
                int proxyIndex;
                if (!CommandProxyRegistry.TryRegister(path, commands[i].ClassName, out proxyIndex))
                {
                    Diagnostics.Log("Skipped invalid Revit command mapping: " + commands[i].ClassName + ".");
                    commands.RemoveAt(i);
                    continue;
                }
                commands[i].ProxyClassName = CommandProxyRegistry.ClassName(proxyIndex);
            }

            if (commands.Count == 0) return 0;

            // Example: id "a", path "C:\t\x.dll" and commands N.A and N.B give
            // "a|C:\t\x.dll|N.A|N.B". A changed command set produces a new key, and therefore a
            // new item.
            string key = tool.Id + "|" + path + "|" + string.Join("|", commands.ConvertAll(delegate(RevitCommandItem c) { return c.ClassName; }));
            RibbonItem item;
            if (!Items.TryGetValue(key, out item))
            {
                item = (commands.Count == 1)
                    ? CreateSingle(tool, path, commands[0], key)
                    : CreateMenu(tool, path, commands, key);
                // A null item is not cached, so creation is tried again on the next refresh.
                if (item != null) Items[key] = item;
            }

            if (item == null) return 0;
            item.Visible = true;
            return 1;
        }

        private static RibbonItem CreateSingle(ToolItem tool, string path, RevitCommandItem command, string key)
        {
            string caption = Label(tool, 1);
            PushButton button = _dllPanel.AddItem(new PushButtonData(
                "MeldaTo_DLL_" + Safe(key), caption, AssemblyPath, command.ProxyClassName)) as PushButton;
            SetToolImage(button, tool);
            if (button != null) button.ToolTip = caption;
            return button;
        }

        private static RibbonItem CreateMenu(ToolItem tool, string path, List<RevitCommandItem> commands, string key)
        {
            string caption = Label(tool, commands.Count);
            PulldownButton pull = _dllPanel.AddItem(new PulldownButtonData(
                "MeldaTo_DLL_" + Safe(key), caption)) as PulldownButton;
            SetToolImage(pull, tool);
            if (pull != null) pull.ToolTip = caption;
            // The tooltip and image calls above already tolerate null; the menu entries need a
            // real pulldown.
            if (pull == null) return null;

            for (int i = 0; i < commands.Count; i++)
            {
                RevitCommandItem command = commands[i];
                // Entries use the command's display name and fall back to its class name. Each
                // entry id adds its index to the key so that ids within the menu stay distinct.
                string item = string.IsNullOrWhiteSpace(command.DisplayName) ? command.ClassName : command.DisplayName;
                PushButton button = pull.AddPushButton(new PushButtonData(
                    "MeldaTo_CMD_" + Safe(key + "_" + i), item, AssemblyPath, command.ProxyClassName));
                SetToolImage(button, tool);
            }
            return pull;
        }

        /// <summary>
        /// Example: "Tool_2024_NET8.dll" becomes "Tool_2024_NET8". The first pattern removes
        /// "_2024" because only "_NET8" follows it, and the second removes "_NET8", which leaves
        /// "Tool". With three commands the result is "Tool (3)".
        /// </summary>
        private static string Label(ToolItem tool, int count)
        {
            string label = Path.GetFileNameWithoutExtension(tool.FileName) ?? "DLL";
            // Strip a trailing release year and framework tag from the label.
            label = Regex.Replace(label, @"(?:[_\-.])20\d\d(?=(?:[_\-.]NET(?:48|8|10))?$)", "", RegexOptions.IgnoreCase);
            label = Regex.Replace(label, @"(?:[_\-.])NET(?:48|8|10)$", "", RegexOptions.IgnoreCase);
            if (count <= 1) return label;
            return label + " (" + count + ")";
        }

        private static void SetToolImage(RibbonButton button, ToolItem tool)
        {
            // Without a tool icon the default MeldaTo icon is used. Otherwise the icon path is
            // resolved against the tools folder, and the same file serves both sizes.
            string full = string.IsNullOrWhiteSpace(tool.IconRelativePath) ? Paths.Icon("MeldaTo_D_32.bmp") : Paths.ToolPath(tool.IconRelativePath);
            SetImage(button, full, full);
        }

        private static void AddManagePair(RibbonPanel panel, string first, Type firstType,
            string firstIcon, string second, Type secondType, string secondIcon)
        {
            IList<RibbonItem> items = panel.AddStackedItems(
                new PushButtonData("MeldaTo_" + first, first, AssemblyPath, firstType.FullName),
                new PushButtonData("MeldaTo_" + second, second, AssemblyPath, secondType.FullName));
            SetImage(items[0] as RibbonButton, Paths.Icon(firstIcon), Paths.Icon(firstIcon));
            SetImage(items[1] as RibbonButton, Paths.Icon(secondIcon), Paths.Icon(secondIcon));
            // Only the Settings button in a pair gets a tooltip.
            if (second == "Settings") items[1].ToolTip = "Settings, About, registration and contact";
        }

        private static void SetImage(RibbonButton b, string small, string large)
        {
            // Null arrives when an item was not a RibbonButton or creation returned nothing.
            if (b == null) return;
            b.Image = ImageLoader.Load(small, 16);
            b.LargeImage = ImageLoader.Load(large, 32);
        }

        /// <summary>
        /// Turns a key into a ribbon id by replacing every character other than ASCII letters,
        /// digits and underscore with an underscore.
        /// </summary>
        private static string Safe(string s) { return Regex.Replace(s, @"[^A-Za-z0-9_]", "_"); }
        private static string AssemblyPath { get { return Assembly.GetExecutingAssembly().Location; } }
    }

    internal static class ToolCatalog
    {
        /// <summary>
        /// Regex-based reading of the settings file. Only the text after the first "tools" key is
        /// scanned, and each flat brace-delimited object is treated as one tool entry.
        /// </summary>
        internal static List<ToolItem> Load()
        {
            List<ToolItem> r = new List<ToolItem>();
            if (!File.Exists(Paths.Settings)) return r;
            try
            {
                string text = File.ReadAllText(Paths.Settings);
                int start = text.IndexOf("\"tools\"", StringComparison.OrdinalIgnoreCase);
                if (start < 0) return r;

                // Parse each small tool object individually.
                foreach (Match m in Regex.Matches(text.Substring(start), @"\{[^{}]*\}"))
                {
                    // Field returns an empty string when a key is absent, so entries without a
                    // host or type value are skipped.
                    if (Field(m.Value, "host").ToUpperInvariant() != "REVIT") continue;
                    if (Field(m.Value, "type").ToUpperInvariant() != "DLL") continue;
                    Match year = Regex.Match(m.Value, "\\\"revitYear\\\"\\s*:\\s*(\\d+)");
                    int revitYear;
                    // A revitYear of 0, or none at all, accepts any host year; any other value
                    // must equal the running Revit year.
                    if (year.Success && int.TryParse(year.Groups[1].Value, out revitYear) && revitYear != 0 && revitYear != HostContext.Year) continue;
                    string tag = Field(m.Value, "frameworkTag").ToUpperInvariant();
                    // An empty framework tag matches any runtime; otherwise it must equal the
                    // host's tag in upper case.
                    if (!string.IsNullOrEmpty(tag) && tag != HostContext.NetTag) continue;
                    r.Add(new ToolItem {
                        Id = Field(m.Value, "id"),
                        FileName = Field(m.Value, "fileName"),
                        RelativePath = Field(m.Value, "relativePath"),
                        IconRelativePath = Field(m.Value, "iconRelativePath"),
                        AddinRelativePath = Field(m.Value, "addinRelativePath"),
                        FrameworkTag = tag
                    });
                }
            }
            catch (Exception ex) { Diagnostics.Log("Settings read failed: " + ex); }
            return r;
        }

        /// <summary>
        /// Commands declared in the companion .addin take precedence. The DLL is loaded and scanned
        /// only when the manifest yields no command.
        /// </summary>
        internal static List<RevitCommandItem> Commands(ToolItem tool, string assemblyPath)
        {
            // Primary source: the companion .addin. Fallback: inspect the DLL.
            List<RevitCommandItem> manifest = ManifestCommands(tool);
            if (manifest.Count > 0)
            {
                Diagnostics.Log("Using " + manifest.Count + " command(s) from the companion .addin for " + Path.GetFileName(assemblyPath) + ".");
                return manifest;
            }

            List<RevitCommandItem> fallback = new List<RevitCommandItem>();
            Assembly asm;
            try { asm = Assembly.LoadFrom(assemblyPath); }
            catch (Exception ex) { Diagnostics.Log("Tool assembly load failed: " + assemblyPath + " :: " + ex); return new List<RevitCommandItem>(); }

            // Only the first valid IExternalCommand implementation is shown.
            foreach (Type type in SafeTypes(asm))
            {
                if (!IsValidCommand(type)) continue;
                // The display name falls back from the tool's file name to the type's full name.
                fallback.Add(new RevitCommandItem { DisplayName = string.IsNullOrWhiteSpace(tool.FileName) ? type.FullName : tool.FileName, ClassName = type.FullName });
                break;
            }
            return fallback;
        }

        private static List<RevitCommandItem> ManifestCommands(ToolItem tool)
        {
            List<RevitCommandItem> r = new List<RevitCommandItem>();
            if (string.IsNullOrWhiteSpace(tool.AddinRelativePath)) return r;
            string addinPath = Paths.ToolPath(tool.AddinRelativePath);
            if (!File.Exists(addinPath)) { Diagnostics.Log("Companion .addin not found: " + addinPath); return r; }
            try
            {
                // Each AddIn element is matched non-greedily, so several elements in one file are
                // read separately. Only those whose attributes declare Type="Command" are kept.
                foreach (Match add in Regex.Matches(File.ReadAllText(addinPath), "<AddIn\\b(?<attrs>[^>]*)>(?<body>.*?)</AddIn>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    if (!Regex.IsMatch(add.Groups["attrs"].Value, "\\bType\\s*=\\s*[\"']Command[\"']", RegexOptions.IgnoreCase)) continue;
                    string className = Element(add.Groups["body"].Value, "FullClassName");
                    // Entries without a FullClassName are dropped; a missing Name falls back to
                    // the class name.
                    if (string.IsNullOrWhiteSpace(className)) continue;
                    string name = Element(add.Groups["body"].Value, "Name");
                    r.Add(new RevitCommandItem { DisplayName = string.IsNullOrWhiteSpace(name) ? className : name, ClassName = className });
                }
                Diagnostics.Log("Read " + r.Count + " command(s) from " + Path.GetFileName(addinPath) + ".");
            }
            catch (Exception ex) { Diagnostics.Log("Companion .addin read failed: " + addinPath + " :: " + ex); }
            return r;
        }

        private static Type FindType(Assembly asm, string className)
        {
            try { return asm.GetType(className, false, false); } catch { return null; }
        }

        private static bool IsValidCommand(Type type)
        {
            // Accepts only concrete classes implementing IExternalCommand. The null check matters
            // because SafeTypes can return null entries.
            return type != null && type.IsClass && !type.IsAbstract && typeof(IExternalCommand).IsAssignableFrom(type);
        }

        private static string Element(string text, string name)
        {
            // Returns the trimmed text of the first element with that name, or an empty string
            // when there is none.
            Match m = Regex.Match(text, "<" + name + "\\s*>(?<v>.*?)</" + name + "\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? m.Groups["v"].Value.Trim() : string.Empty;
        }

        private static IEnumerable<Type> SafeTypes(Assembly asm)
        {
            // When some types fail to load, the exception's Types array still holds the ones that
            // did load, with nulls in place of the failures.
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types; }
        }

        private static string Field(string json, string name)
        {
            // Matches "name": "value" with the key compared case-insensitively, and allows escaped
            // characters inside the value. Only the first occurrence in the object counts, and its
            // escapes are decoded by Regex.Unescape.
            Match m = Regex.Match(json, "\\\"" + Regex.Escape(name) + "\\\"\\s*:\\s*\\\"((?:\\\\.|[^\\\"])*)\\\"", RegexOptions.IgnoreCase);
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : string.Empty;
        }
    }
}
