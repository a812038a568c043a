/*
 * Pins the size of the MeldaTo buttons and wraps their labels, working on both the ribbon item
 * objects and the WPF controls that draw them. Start runs Apply at once and then on a one-second
 * dispatcher timer. Each Apply finds the ribbon by reflection and asks RibbonModelLayout which
 * buttons to handle. It then sizes their model objects, rewrites labels from remembered full
 * texts, and walks the visual tree to fix control and text sizes. FullLabels carries label state
 * between ticks, and Stop clears it along with the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MeldaTo.Shared
{
    /// <summary>
    /// Keeps buttons on the MeldaTo tab at a fixed width with labels wrapped to two lines. It
    /// reapplies this every second because the host ribbon can rebuild its controls at any time.
    /// </summary>
    internal static class RibbonLayout
    {
        /// <summary>
        /// Width in device-independent units for ordinary tool buttons; RibbonModelLayout reuses it
        /// for the model width.
        /// </summary>
        internal const double ToolWidth = 112d;
        /// <summary>
        /// Used both as the measuring limit in TwoLines and as the MaxWidth of wrapped TextBlocks.
        /// </summary>
        private const double TextWidth = 98d;
        private static DispatcherTimer _timer;
        private static bool _includeManage;
        /// <summary>
        /// Keyed by button object, so a label already wrapped by TwoLines is never rewrapped from
        /// its wrapped form.
        /// </summary>
        private static readonly Dictionary<object, string> FullLabels = new Dictionary<object, string>();

        /// <summary>
        /// The Manage flag is sticky: once any caller passes true, it stays on until Stop. Only the
        /// first call creates the timer, and later calls just set the flag for the next tick. The
        /// timer ticks on the calling thread's dispatcher, so Apply only acts when Start ran on the
        /// ribbon's UI thread.
        /// </summary>
        internal static void Start(bool includeManage = false)
        {
            _includeManage |= includeManage;
            if (_timer != null)
                return;

            _timer = new DispatcherTimer(DispatcherPriority.Background);
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += delegate { Apply(); };
            _timer.Start();
            Apply();
        }

        /// <summary>
        /// Labels already rewritten on buttons stay as they are; only this class's state is reset.
        /// </summary>
        internal static void Stop()
        {
            if (_timer != null)
                _timer.Stop();
            _timer = null;
            _includeManage = false;
            FullLabels.Clear();
        }

        /// <summary>
        /// Line breaks become spaces first. For example, if only the first 16 characters of "Export
        /// Sheets To PDF" fit, the back-scan finds the space at index 13 and returns "Export
        /// Sheets\nTo PDF".
        /// </summary>
        internal static string TwoLines(string text)
        {
            text = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (Measure(text) <= TextWidth)
                return text;

            int split = 0;
            // When the loop ends, split is the number of leading characters that fit; Math.Max
            // keeps at least one on the first line.
            for (; split < text.Length && Measure(text.Substring(0, split + 1)) <= TextWidth; split++) { }
            split = Math.Max(1, split);
            // Looks back only as far as half the fitting prefix for a space, '_' or '-', and
            // breaks after it. If none is found there, the text is cut at the width limit,
            // mid-word.
            for (int i = split - 1; i >= split / 2; i--)
                if (char.IsWhiteSpace(text[i]) || text[i] == '_' || text[i] == '-')
                {
                    split = i + 1;
                    break;
                }

            string first = text.Substring(0, split).TrimEnd();
            string second = text.Substring(split).TrimStart();
            // An over-long second line loses characters from its end until it fits with an
            // ellipsis, always keeping at least one character.
            if (Measure(second) > TextWidth)
            {
                while (second.Length > 1 && Measure(second + "…") > TextWidth)
                    second = second.Substring(0, second.Length - 1);
                second += "…";
            }
            return first + "\n" + second;
        }

        /// <summary>
        /// Measures in Segoe UI at size 11 with pixelsPerDip 1, including trailing whitespace.
        /// </summary>
        private static double Measure(string text)
        {
            return new FormattedText(
                text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11d, Brushes.Black, 1d).WidthIncludingTrailingWhitespace;
        }

        internal static void Apply()
        {
            try
            {
                Type componentManager = null;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    if (assembly.GetName().Name == "AdWindows")
                    {
                        componentManager = assembly.GetType("Autodesk.Windows.ComponentManager");
                        break;
                    }
                if (componentManager == null)
                    return;

                PropertyInfo ribbonProperty = componentManager.GetProperty("Ribbon", BindingFlags.Static | BindingFlags.Public);
                object ribbon = ribbonProperty == null ? null : ribbonProperty.GetValue(null, null);
                DependencyObject ribbonView = ribbon as DependencyObject;
                // CheckAccess is false off the ribbon's UI thread, and returning then avoids
                // touching WPF objects from the wrong thread.
                if (ribbonView == null || !ribbonView.Dispatcher.CheckAccess())
                    return;

                Dictionary<object, bool> targets = RibbonModelLayout.Collect(ribbon, _includeManage);
                foreach (KeyValuePair<object, bool> item in targets)
                {
                    object button = item.Key;
                    RibbonModelLayout.SizeModel(button, item.Value);
                    // Manage buttons get sizing only; their text is left alone.
                    if (item.Value)
                        continue;

                    string text = Convert.ToString(RibbonModelLayout.Get(button, "Text"));
                    string full;
                    // If the current text equals TwoLines of the remembered label, it is this
                    // class's own output and the remembered label stays. Any other text was set
                    // elsewhere and becomes the new full label. For example, after "Batch Rename
                    // Views" is shown as "Batch Rename\nViews", a reset to "Rename" replaces it.
                    if (!FullLabels.TryGetValue(button, out full))
                        full = text;
                    else if (text != TwoLines(full))
                        full = text;
                    FullLabels[button] = full;
                    RibbonModelLayout.Set(button, "Text", TwoLines(full));
                    // The full text becomes the tooltip only when the button has none, so a
                    // tooltip set elsewhere is kept.
                    if (RibbonModelLayout.Get(button, "ToolTip") == null)
                        RibbonModelLayout.Set(button, "ToolTip", full);
                }

                ConstrainControls(ribbonView, targets);

                // Forgets buttons that were not collected this tick, so replaced button objects
                // are not kept in the map.
                List<object> stale = new List<object>();
                foreach (object item in FullLabels.Keys)
                    if (!targets.ContainsKey(item))
                        stale.Add(item);
                foreach (object item in stale)
                    FullLabels.Remove(item);
            }
            catch (Exception ex)
            {
                // Errors are only traced, so later ticks still run.
                Trace.WriteLine("MeldaTo ribbon sizing: " + ex.Message);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree for RibbonItemControls whose DataContext is a
        /// collected button. A match is sized and its own subtree is handed to ConstrainText
        /// instead of being searched further.
        /// </summary>
        private static void ConstrainControls(DependencyObject node, Dictionary<object, bool> targets)
        {
            FrameworkElement element = node as FrameworkElement;
            bool manage;
            if (element != null && element.DataContext != null &&
                targets.TryGetValue(element.DataContext, out manage) &&
                RibbonModelLayout.IsType(element.GetType(), "Autodesk.Windows.RibbonItemControl"))
            {
                double width = manage ? RibbonModelLayout.ManageWidth : ToolWidth;
                // Width, MinWidth and MaxWidth are all set to one value so layout can neither
                // shrink nor stretch the control. Each is written only when it differs.
                if (element.Width != width) element.Width = width;
                if (element.MinWidth != width) element.MinWidth = width;
                if (element.MaxWidth != width) element.MaxWidth = width;
                if (manage)
                {
                    element.Height = RibbonModelLayout.ManageHeight;
                    element.MinHeight = RibbonModelLayout.ManageHeight;
                    element.MaxHeight = RibbonModelLayout.ManageHeight;
                    element.Margin = new Thickness(0d);
                    Control control = element as Control;
                    if (control != null)
                    {
                        control.Padding = new Thickness(4d, 0d, 4d, 0d);
                        control.HorizontalContentAlignment = HorizontalAlignment.Left;
                        control.VerticalContentAlignment = VerticalAlignment.Center;
                    }
                }
                ConstrainText(element, manage);
                return;
            }

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
                ConstrainControls(VisualTreeHelper.GetChild(node, i), targets);
        }

        /// <summary>
        /// Applies to every TextBlock in the subtree. Tool labels wrap within 98 units wide and 32
        /// high, enough for two lines, centred. Manage labels stay on one line within 60 by 20,
        /// left-aligned, and both kinds trim with an ellipsis.
        /// </summary>
        private static void ConstrainText(DependencyObject node, bool manage)
        {
            TextBlock textBlock = node as TextBlock;
            if (textBlock != null)
            {
                textBlock.TextWrapping = manage ? TextWrapping.NoWrap : TextWrapping.Wrap;
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                textBlock.MaxWidth = manage ? 60d : TextWidth;
                textBlock.MaxHeight = manage ? 20 : 32;
                textBlock.TextAlignment = manage ? TextAlignment.Left : TextAlignment.Center;
            }
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
                ConstrainText(VisualTreeHelper.GetChild(node, i), manage);
        }
    }
}
