/*
 * Builds a small two-tab ribbon out of plain objects and checks what RibbonModelLayout does with
 * it. Collect walks the tabs and their panels and returns each button to be sized together with a
 * flag. It also regroups the Manage panel's items into column row panels. SizeModel then runs on
 * every returned entry, and a second Collect shows that the regrouping happens only once.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;
using MeldaTo.Shared;
using Xunit;

namespace Autodesk.Windows
{
    // Stand-ins for the host ribbon's model types, which RibbonModelLayout finds by name.
    public class RibbonButton
    {
        public string Text { get; set; }
        public double Width { get; set; }
        public double MinWidth { get; set; }
        public bool ShowText { get; set; }
    }

    public class RibbonRowPanel
    {
        public string Id { get; set; }
        public double Width { get; set; }
        public double MinWidth { get; set; }
        public bool IsTopJustified { get; set; }
        public List<object> Items { get; } = new List<object>();
    }

    public class RibbonRowBreak { }
}

namespace MeldaTo.Tests
{
    public class RibbonModelLayoutTests
    {
        /// <summary>
        /// These nested types give the ribbon the shape handed to Collect: tabs that hold panels,
        /// and panels whose source carries a title and an item list.
        /// </summary>
        public sealed class Source
        {
            public Source(string title, params object[] items) { Title = title; Items.AddRange(items); }
            public string Title { get; }
            public List<object> Items { get; } = new List<object>();
        }

        public sealed class Panel { public Source Source { get; set; } }

        public sealed class Tab
        {
            public string Title { get; set; }
            public List<Panel> Panels { get; set; }
        }

        public sealed class Ribbon { public List<Tab> Tabs { get; set; } }

        private static Tab NewTab(string title, params Source[] sources)
        {
            return new Tab { Title = title, Panels = sources.Select(s => new Panel { Source = s }).ToList() };
        }

        [Fact]
        public void MeldaToButtonsGetFixedWidthsAndManageIsRebuiltInTwoColumns()
        {
            RibbonButton add = new RibbonButton { Text = "Add" }, remove = new RibbonButton { Text = "Remove" },
                update = new RibbonButton { Text = "Update" }, settings = new RibbonButton { Text = "Settings" },
                tool = new RibbonButton { Text = "Tool" }, foreign = new RibbonButton { Text = "Foreign" };
            // The source order is read row by row across two columns, so add and update form the
            // first row and remove and settings form the second.
            var manage = new Source("Manage", add, update, remove, settings);
            // A DLLs panel also sits under the Other tab, and its button must come back neither
            // among the targets nor with a width, which shows that only the MeldaTo tab is
            // touched.
            var ribbon = new Ribbon { Tabs = new List<Tab> { NewTab("MeldaTo", manage, new Source("DLLs", tool)), NewTab("Other", new Source("DLLs", foreign)) } };

            // The flag is true for the Manage buttons and false for the DLLs tool, and it is
            // passed on as SizeModel's second argument, which gives ManageWidth or ToolWidth.
            Dictionary<object, bool> targets = RibbonModelLayout.Collect(ribbon, true);
            foreach (KeyValuePair<object, bool> target in targets)
                RibbonModelLayout.SizeModel(target.Key, target.Value);

            Assert.Equal(new object[] { add, remove, update, settings, tool }, targets.Keys);
            Assert.Equal(new[] { true, true, true, true, false }, targets.Values);
            var columns = manage.Items.Cast<RibbonRowPanel>().ToList();
            Assert.Equal(new[] { "MELDATO_MANAGE_COLUMN_0", "MELDATO_MANAGE_COLUMN_1" }, columns.Select(c => c.Id));
            Assert.Equal(new object[] { add, remove }, columns[0].Items.OfType<RibbonButton>());
            Assert.Equal(new object[] { update, settings }, columns[1].Items.OfType<RibbonButton>());
            // Position 1 of the second column is a RibbonRowBreak, not a button.
            Assert.IsType<RibbonRowBreak>(columns[1].Items[1]);
            Assert.Equal(RibbonModelLayout.ManageWidth, add.Width);
            Assert.True(add.ShowText);
            Assert.Equal(RibbonModelLayout.ToolWidth, tool.Width);
            // The foreign button keeps its default width of zero because it was never collected.
            Assert.Equal(0d, foreign.Width);

            // A second pass finds the columns already built and leaves them.
            RibbonModelLayout.Collect(ribbon, true);
            // RibbonRowPanel does not override Equals, so this compares by reference, and the very
            // same column instances must still be there, not rebuilt copies.
            Assert.Equal(columns, manage.Items.Cast<RibbonRowPanel>());
        }
    }
}
