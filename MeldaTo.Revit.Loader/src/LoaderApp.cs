/*
 * Starts the add-in inside Revit and routes ribbon commands through fixed proxy command classes to
 * command types loaded at run time from separate DLLs. Startup prepares host state, licensing and
 * the ribbon, then hooks Idling. TryRegister validates a DLL path and class name, loads the type
 * by reflection and binds it to the lowest free slot. Each proxy class returns one fixed slot and
 * forwards Execute to the registry. The registry checks the Pro license, looks the slot up and
 * runs a fresh instance of the mapped command. The two slot dictionaries are shared state and are
 * only read or written under one lock.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using MeldaTo.Shared;

namespace MeldaTo.Revit.Loader
{
    public sealed class App : IExternalApplication
    {
        /// <summary>
        /// The steps run in a fixed order: host context, then the license, then the ribbon, and
        /// only then the Idling subscription, so OnIdling cannot fire before the ribbon host is
        /// initialised. An exception from any step is logged and returns Result.Failed, and steps
        /// that already ran are not undone.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                HostContext.Initialize(application);
                LicenseStartup.Run();
                RibbonHost.Initialize(application);
                application.Idling += OnIdling;
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Diagnostics.Log("STARTUP FAILED: " + ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Both calls share one try, so if removing the handler throws, the sizing timer is not
        /// stopped. Shutdown reports Succeeded even when a warning was logged.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            try { application.Idling -= OnIdling; RibbonLayout.Stop(); }
            catch (Exception ex) { Diagnostics.Log("Shutdown warning: " + ex); }
            return Result.Succeeded;
        }

        /// <summary>
        /// Runs on every Idling event raised between OnStartup and OnShutdown.
        /// </summary>
        private static void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            RibbonHost.RefreshIfChanged();
        }
    }

    /// <summary>
    /// Revit creates the concrete subclass by its class name. The subclass only supplies the slot
    /// number, which Execute hands to CommandProxyRegistry along with Revit's arguments and the ref
    /// message.
    /// </summary>
    public abstract class CommandProxyBase : IExternalCommand
    {
        protected abstract int Slot { get; }

        public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            return CommandProxyRegistry.Execute(Slot, data, ref message, elements);
        }
    }

    internal static class CommandProxyRegistry
    {
        /// <summary>
        /// Slots are numbered 1 to MaxSlots and never 0, so a failed TryRegister leaves the out
        /// slot at 0.
        /// </summary>
        private const int MaxSlots = 64;
        private static readonly object Gate = new object();
        /// <summary>
        /// Maps "full DLL path|class name" to a slot. Keys compare ignoring case, so the same path
        /// and class written in different letter case share one slot.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> SlotByKey =
            new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A slot that appears here is taken; TryRegister finds a free slot by looking for numbers
        /// missing from this map.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, TargetCommand> TargetBySlot =
            new System.Collections.Generic.Dictionary<int, TargetCommand>();

        /// <summary>
        /// Returns true with the slot already bound to this DLL and class, or binds a new one. It
        /// returns false, after a log line, for a missing file or empty class name, a load failure,
        /// or a type that is not a concrete IExternalCommand. It also refuses a type without a
        /// parameterless constructor (public or not, matching the nonPublic creation in Execute)
        /// and the case where no slot is free.
        /// </summary>
        internal static bool TryRegister(string assemblyPath, string className, out int slot)
        {
            slot = 0;
            if (string.IsNullOrWhiteSpace(assemblyPath) || !System.IO.File.Exists(assemblyPath))
            {
                Diagnostics.Log("Skipped Revit command because its DLL was not found: " + assemblyPath);
                return false;
            }
            if (string.IsNullOrWhiteSpace(className))
            {
                Diagnostics.Log("Skipped Revit command because FullClassName is empty: " + assemblyPath);
                return false;
            }

            string fullPath = System.IO.Path.GetFullPath(assemblyPath);
            // GetFullPath turns a relative path into an absolute one first, so both forms of one
            // file give the same key. For example, "C:\Tools\A.dll" with "Tools.Cmd" gives
            // "C:\Tools\A.dll|Tools.Cmd".
            string key = fullPath + "|" + className;
            lock (Gate)
            {
                if (SlotByKey.TryGetValue(key, out slot))
                    return true;
            }

            Type type;
            try
            {
                // Loading runs outside the lock, so a slow load does not block Execute or other
                // registrations. GetType is case-sensitive here and returns null instead of
                // throwing when the class is missing.
                System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(fullPath);
                type = assembly.GetType(className, throwOnError: false, ignoreCase: false);
            }
            catch (Exception ex)
            {
                Diagnostics.Log("Revit command assembly validation failed: " + fullPath + " :: " + ex);
                return false;
            }
            if (type == null)
            {
                Diagnostics.Log("Skipped Revit command because FullClassName was not found: " + className + " in " + fullPath);
                return false;
            }
            if (!type.IsClass || type.IsAbstract || !typeof(IExternalCommand).IsAssignableFrom(type))
            {
                Diagnostics.Log("Skipped invalid Revit command: " + className + " does not implement IExternalCommand.");
                return false;
            }
            if (type.GetConstructor(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                    null, Type.EmptyTypes, null) == null)
            {
                Diagnostics.Log("Skipped invalid Revit command: " + className + " has no parameterless constructor.");
                return false;
            }

            // Checks again under the lock because another thread may have registered the same key
            // during the load. The first registration wins and both callers get its slot.
            lock (Gate)
            {
                if (SlotByKey.TryGetValue(key, out slot))
                    return true;
                // Takes the lowest-numbered free slot; for example, with slots 1 and 2 mapped, the
                // command gets slot 3. Key and target are written together so the two maps stay in
                // step.
                for (int candidate = 1; candidate <= MaxSlots; candidate++)
                {
                    if (TargetBySlot.ContainsKey(candidate))
                        continue;
                    slot = candidate;
                    SlotByKey[key] = candidate;
                    TargetBySlot[candidate] = new TargetCommand(fullPath, className, type);
                    Diagnostics.Log("Mapped Revit proxy " + ClassName(candidate) + " -> " + className + ".");
                    return true;
                }
            }

            Diagnostics.Log("No free Revit proxy command slot is available for " + className + ".");
            return false;
        }

        /// <summary>
        /// Pads the slot to two digits, so 7 gives "MeldaTo.Revit.Loader.ProxyCommand07", the form
        /// the proxy class names below follow.
        /// </summary>
        internal static string ClassName(int slot)
        {
            return "MeldaTo.Revit.Loader.ProxyCommand" + slot.ToString("00");
        }

        /// <summary>
        /// The license is checked before the mapping, so an unlicensed call returns Cancelled even
        /// for an unmapped slot. A licensed call on an unmapped slot returns Failed with a message
        /// asking for a ribbon refresh.
        /// </summary>
        internal static Result Execute(int slot, ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            if (!LicenseGuard.IsPro())
            {
                message = "MeldaTo requires a valid Pro license to run DLL tools.";
                Diagnostics.Log("Blocked Revit proxy command because the signed Pro license check failed.");
                return Result.Cancelled;
            }

            TargetCommand target;
            // The target is copied out under the lock and the command runs outside it, so a long
            // command does not block registration.
            lock (Gate)
            {
                if (!TargetBySlot.TryGetValue(slot, out target))
                {
                    message = "MeldaTo command mapping is not available. Refresh the MeldaTo ribbon and try again.";
                    Diagnostics.Log("Revit proxy slot " + slot + " has no target mapping.");
                    return Result.Failed;
                }
            }

            try
            {
                // A new instance is created on every call, through the constructor TryRegister
                // checked for, so no command state carries over between runs.
                IExternalCommand command = Activator.CreateInstance(target.CommandType, nonPublic: true) as IExternalCommand;
                if (command == null)
                {
                    message = "MeldaTo could not create the Revit command " + target.ClassName + ".";
                    Diagnostics.Log(message);
                    return Result.Failed;
                }
                Diagnostics.Log("Executing Revit proxy " + ClassName(slot) + " -> " + target.ClassName + ".");
                return command.Execute(data, ref message, elements);
            }
            catch (Exception ex)
            {
                // Exceptions from the command's constructor arrive wrapped in
                // TargetInvocationException. The loop unwraps each layer so the user sees the real
                // cause's message, while the log keeps the whole chain.
                var inner = ex;
                while (inner is System.Reflection.TargetInvocationException && inner.InnerException != null)
                    inner = inner.InnerException;
                message = "MeldaTo could not execute " + target.ClassName + ": " + inner.Message;
                Diagnostics.Log("Revit proxied command failed: " + target.AssemblyPath + " :: " + target.ClassName + " :: " + inner);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Holds one validated mapping; the setters are private and only the constructor assigns
        /// them.
        /// </summary>
        private sealed class TargetCommand
        {
            internal TargetCommand(string assemblyPath, string className, Type commandType)
            {
                AssemblyPath = assemblyPath;
                ClassName = className;
                CommandType = commandType;
            }

            internal string AssemblyPath { get; private set; }
            internal string ClassName { get; private set; }
            internal Type CommandType { get; private set; }
        }
    }

    // Each proxy class is a fixed command registration; its slot points to
    // whichever target command is currently mapped to it.
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand01 : CommandProxyBase { protected override int Slot { get { return 1; } } }
    /// <summary>
    /// Each Slot value equals the two-digit suffix of its class name, so ClassName(slot) names the
    /// class that forwards to that slot.
    /// </summary>
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand02 : CommandProxyBase { protected override int Slot { get { return 2; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand03 : CommandProxyBase { protected override int Slot { get { return 3; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand04 : CommandProxyBase { protected override int Slot { get { return 4; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand05 : CommandProxyBase { protected override int Slot { get { return 5; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand06 : CommandProxyBase { protected override int Slot { get { return 6; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand07 : CommandProxyBase { protected override int Slot { get { return 7; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand08 : CommandProxyBase { protected override int Slot { get { return 8; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand09 : CommandProxyBase { protected override int Slot { get { return 9; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand10 : CommandProxyBase { protected override int Slot { get { return 10; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand11 : CommandProxyBase { protected override int Slot { get { return 11; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand12 : CommandProxyBase { protected override int Slot { get { return 12; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand13 : CommandProxyBase { protected override int Slot { get { return 13; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand14 : CommandProxyBase { protected override int Slot { get { return 14; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand15 : CommandProxyBase { protected override int Slot { get { return 15; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand16 : CommandProxyBase { protected override int Slot { get { return 16; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand17 : CommandProxyBase { protected override int Slot { get { return 17; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand18 : CommandProxyBase { protected override int Slot { get { return 18; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand19 : CommandProxyBase { protected override int Slot { get { return 19; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand20 : CommandProxyBase { protected override int Slot { get { return 20; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand21 : CommandProxyBase { protected override int Slot { get { return 21; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand22 : CommandProxyBase { protected override int Slot { get { return 22; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand23 : CommandProxyBase { protected override int Slot { get { return 23; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand24 : CommandProxyBase { protected override int Slot { get { return 24; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand25 : CommandProxyBase { protected override int Slot { get { return 25; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand26 : CommandProxyBase { protected override int Slot { get { return 26; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand27 : CommandProxyBase { protected override int Slot { get { return 27; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand28 : CommandProxyBase { protected override int Slot { get { return 28; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand29 : CommandProxyBase { protected override int Slot { get { return 29; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand30 : CommandProxyBase { protected override int Slot { get { return 30; } } }
    [Transaction(TransactionMode.Manual)] public sealed class ProxyCommand31 : CommandProxyBase { protected override int Slot { get { return 31; } } }
}
