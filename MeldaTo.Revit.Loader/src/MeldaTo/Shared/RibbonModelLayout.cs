/*
 * Reads and reshapes the ribbon's item model by looking up types and properties by name at run
 * time. Collect walks tabs, panels and nested items to gather the MeldaTo buttons, flagging those
 * from Manage. It calls AlignManage first, so the Manage panel is regrouped before it is walked.
 * RibbonLayout then passes each collected button to SizeModel. Missing properties read as null and
 * failed writes are only traced, so a differently shaped model makes these steps do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace MeldaTo.Shared
{
    internal static class RibbonModelLayout
    {
        internal const double ToolWidth = RibbonLayout.ToolWidth;
        /// <summary>
        /// Width of Manage buttons and of each of the two Manage columns.
        /// </summary>
        internal const double ManageWidth = 88d;
        internal const double ManageHeight = 26d;
        /// <summary>
        /// The rebuilt columns get this prefix plus 0 or 1 as their Id, which lets AlignManage
        /// recognise its own earlier work.
        /// </summary>
        private const string ManageColumnPrefix = "MELDATO_MANAGE_COLUMN_";

        /// <summary>
        /// Maps each button on the MeldaTo tab's DLLs and LISPs panels, plus Manage when
        /// includeManage is set, to whether it belongs to Manage. Tab and panel titles are compared
        /// ignoring case.
        /// </summary>
        internal static Dictionary<object, bool> Collect(object ribbon, bool includeManage)
        {
            Dictionary<object, bool> targets = new Dictionary<object, bool>();
            // Shared across all panels, so a button reachable from two panels is recorded once,
            // with the flag of the first panel that reaches it.
            HashSet<object> visited = new HashSet<object>();
            foreach (object tab in Items(ribbon, "Tabs"))
            {
                if (!string.Equals(Convert.ToString(Get(tab, "Title")), "MeldaTo", StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (object panel in Items(tab, "Panels"))
                {
                    object source = Get(panel, "Source");
                    string title = Convert.ToString(Get(source, "Title"));
                    bool manage = string.Equals(title, "Manage", StringComparison.OrdinalIgnoreCase);
                    // A "Manage" panel is skipped unless includeManage is set, while "dlls" passes
                    // because titles compare ignoring case.
                    if ((!manage || !includeManage) && !string.Equals(title, "DLLs", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(title, "LISPs", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (manage) AlignManage(source);
                    Visit(source, manage, targets, visited);
                }
            }
            return targets;
        }

        // The Manage source is rebuilt as two columns: Add and Remove share
        // the left column; Update and Settings share the right column.
        // Non-Manage panels retain their original model.
        internal static void AlignManage(object source)
        {
            IList original = Get(source, "Items") as IList;
            // The panel must have a list that can be cleared and refilled; otherwise it is left as
            // it is.
            if (original == null || original.IsReadOnly || original.IsFixedSize)
                return;
            // The items are exactly the two columns built earlier, so later ticks return here
            // without rebuilding.
            if (original.Count == 2 &&
                string.Equals(Convert.ToString(Get(original[0], "Id")), ManageColumnPrefix + "0", StringComparison.Ordinal) &&
                string.Equals(Convert.ToString(Get(original[1], "Id")), ManageColumnPrefix + "1", StringComparison.Ordinal))
                return;

            Dictionary<object, bool> buttons = new Dictionary<object, bool>();
            Visit(source, true, buttons, new HashSet<object>());
            Dictionary<string, object> byText = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (object button in buttons.Keys)
            {
                string text = Convert.ToString(Get(button, "Text")).Trim();
                // Texts must match in exact case, because this test is case-sensitive even though
                // the dictionary's comparer is not.
                if (text == "Add" || text == "Remove" || text == "Update" || text == "Settings")
                    byText[text] = button;
            }
            // The rebuild needs exactly four buttons, one per name. A duplicate name leaves byText
            // short and stops it.
            if (byText.Count != 4 || buttons.Count != 4)
                return;

            Type columnType = null;
            // Walks the source's base types, asking each one's assembly for the column type and
            // stopping at the first hit. The break type comes from that same assembly.
            for (Type type = source.GetType(); type != null && columnType == null; type = type.BaseType)
                columnType = type.Assembly.GetType("Autodesk.Windows.RibbonRowPanel");
            Type breakType = columnType == null ? null : columnType.Assembly.GetType("Autodesk.Windows.RibbonRowBreak");
            if (columnType == null || breakType == null)
                return;

            // Copy of the panel's items, used to restore them if building the columns throws.
            List<object> savedItems = new List<object>();
            foreach (object item in original)
                savedItems.Add(item);

            try
            {
                object[] columns = new object[2];
                string[,] pairs = {
                    { "Add", "Remove" },
                    { "Update", "Settings" }
                };
                for (int col = 0; col < 2; col++)
                {
                    object column = Activator.CreateInstance(columnType);
                    IList items = Get(column, "Items") as IList;
                    // Returning here happens before the original list is touched, so the panel is
                    // unchanged.
                    if (items == null)
                        return;
                    // The Id marks the column for the already-rebuilt check above. SetEnum with
                    // null resets the resize styles to the enum's zero value.
                    Set(column, "Id", ManageColumnPrefix + col);
                    Set(column, "IsTopJustified", true);
                    Set(column, "Width", ManageWidth);
                    Set(column, "MinWidth", ManageWidth);
                    SetEnum(column, "ResizeStyle", null);
                    SetEnum(column, "SubPanelResizeStyle", null);
                    // Each column holds its first button, then a break, then its second button.
                    items.Add(byText[pairs[col, 0]]);
                    items.Add(Activator.CreateInstance(breakType));
                    items.Add(byText[pairs[col, 1]]);
                    columns[col] = column;
                }
                // The original content is replaced only after both columns are built. Any
                // containers that held the buttons before are dropped.
                original.Clear();
                foreach (object column in columns)
                    original.Add(column);
            }
            catch (Exception ex)
            {
                // Restores the copy whether or not Clear had already run.
                original.Clear();
                foreach (object item in savedItems)
                    original.Add(item);
                Trace.WriteLine("MeldaTo Manage layout: " + ex.Message);
            }
        }

        /// <summary>
        /// The visited set stops repeats and cycles. A RibbonButton, or a subclass since IsType
        /// walks base types, is a leaf and is recorded with the panel's flag. Other objects are
        /// searched through Items, RowItems and Source.
        /// </summary>
        private static void Visit(object item, bool manage, Dictionary<object, bool> targets, HashSet<object> visited)
        {
            if (item == null || !visited.Add(item))
                return;
            if (IsType(item.GetType(), "Autodesk.Windows.RibbonButton"))
            {
                targets[item] = manage;
                return;
            }
            foreach (object child in Items(item, "Items"))
                Visit(child, manage, targets, visited);
            foreach (object child in Items(item, "RowItems"))
                Visit(child, manage, targets, visited);
            Visit(Get(item, "Source"), manage, targets, visited);
        }

        /// <summary>
        /// Sets both widths and resets ResizeStyle to its zero value. Manage buttons also get
        /// Standard size, Horizontal orientation and visible text, where those enum names exist.
        /// </summary>
        internal static void SizeModel(object item, bool manage)
        {
            double width = manage ? ManageWidth : ToolWidth;
            Set(item, "MinWidth", width);
            Set(item, "Width", width);
            SetEnum(item, "ResizeStyle", null);
            if (manage)
            {
                SetEnum(item, "Size", "Standard");
                SetEnum(item, "Orientation", "Horizontal");
                Set(item, "ShowText", true);
            }
        }

        /// <summary>
        /// Matches by full name along the inheritance chain, so no Type object from the ribbon
        /// assembly is needed.
        /// </summary>
        internal static bool IsType(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
                if (type.FullName == name)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns null for a null object, a missing or write-only public instance property, or any
        /// exception during lookup or read.
        /// </summary>
        internal static object Get(object obj, string name)
        {
            try
            {
                if (obj == null) return null;
                PropertyInfo property = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                return property == null || !property.CanRead ? null : property.GetValue(obj, null);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes only when the current value differs by Equals, so repeated ticks do not rewrite
        /// unchanged values. A failing write is traced and ignored.
        /// </summary>
        internal static void Set(object obj, string name, object value)
        {
            try
            {
                if (obj == null) return;
                PropertyInfo property = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.CanWrite && !Equals(Get(obj, name), value))
                    property.SetValue(obj, value, null);
            }
            catch (Exception ex) { Trace.WriteLine("MeldaTo ribbon property " + name + ": " + ex.Message); }
        }

        /// <summary>
        /// Acts only when the property currently holds an enum. A named value must exist in that
        /// enum, case-sensitively, or nothing is written. Null writes the enum's zero value.
        /// </summary>
        private static void SetEnum(object obj, string name, string value)
        {
            object current = Get(obj, name);
            if (current == null || !current.GetType().IsEnum) return;
            if (value != null && !Enum.IsDefined(current.GetType(), value)) return;
            Set(obj, name, value == null ? Enum.ToObject(current.GetType(), 0) : Enum.Parse(current.GetType(), value));
        }

        /// <summary>
        /// A missing or non-enumerable property gives an empty sequence, so callers can loop
        /// without null checks.
        /// </summary>
        private static IEnumerable Items(object obj, string name)
        {
            return Get(obj, name) as IEnumerable ?? new object[0];
        }
    }
}
