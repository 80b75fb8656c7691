/*
 * Runs ToolStripHelper on WinForms menus built in memory, with tooth parts, ObjectPartInfo
 * wrappers and a plain ViewerObject as item tags. One test walks from a submenu back to the root
 * entries and gathers their teeth. The other inserts the filter box and checks which entries stay
 * available as its text changes.
 */
using System.Windows.Forms;
using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// The ToolStrip helper that the viewer's context menus go through. Its
    /// translation and styling paths name WPF types (DpiScale, MenuItem), so only the paths below run
    /// under Mono.
    /// </summary>
    public class ToolStripHelperTests
    {
        [Fact]
        public void SubmenuLeadsBackToTheTeethOfTheRootMenuEntries()
        {
            var t11 = new Tooth { ToothNumber = 11 };
            var t12 = new Tooth { ToothNumber = 12 };
            var bridge = new ToothPart();
            bridge.Teeth.AddRange(new[] { t12, t11 });
            var crown = new ToothPart();
            crown.Teeth.Add(t11);
            var marker = new DentalBaseDotNet.ViewerObject();

            // The root entries are tagged three ways: a ToothPart, an ObjectPartInfo wrapping a
            // part, and a plain ViewerObject.
            var strip = new ToolStrip();
            var bridgeItem = new ToolStripMenuItem("Bridge") { Tag = bridge };
            var sub = new ToolStripMenuItem("Delete");
            bridgeItem.DropDownItems.Add(sub);
            strip.Items.Add(bridgeItem);
            strip.Items.Add(new ToolStripMenuItem("Crown") { Tag = new DentalBaseDotNet.ObjectPartInfo(crown) });
            strip.Items.Add(new ToolStripMenuItem("Marker") { Tag = marker });

            var parts = new System.Collections.Generic.Dictionary<DentalBaseDotNet.ObjectPartInfo, ToolStripItemCollection>();
            bool internalObjects = false;
            // Starting from the submenu, the walk reaches the root entries. Teeth come in tag
            // order: the bridge's t12 and t11, with the crown's t11 not added again. The plain
            // marker sets internalObjects. Each of the two part-tagged entries adds one entry to
            // parts.
            var teeth = ToolStripHelper.GetToolStripTeeth(bridgeItem.DropDownItems, true, parts, ref internalObjects);

            Assert.Equal(new[] { t12, t11 }, teeth);
            Assert.True(internalObjects);
            Assert.Equal(2, parts.Count);
            Assert.Same(strip.Items, ToolStripHelper.GetToolStripCollectionParent(bridgeItem.DropDownItems, true));
        }

        [Fact]
        public void FilterBoxHidesEntriesThatNeitherMatchNorHaveAMatchingChild()
        {
            // The filter box is added only when this setting is on.
            Config.ApplicationSettings.ShowMenuItemFilter = true;
            var strip = new ToolStrip();
            var hide = new ToolStripMenuItem("Hide object");
            var view = new ToolStripMenuItem("View");
            var front = new ToolStripMenuItem("Front");
            var back = new ToolStripMenuItem("Hide back");
            view.DropDownItems.AddRange(new ToolStripItem[] { front, back });
            var other = new ToolStripMenuItem("Colour");
            strip.Items.AddRange(new ToolStripItem[] { hide, view, other });

            // The box goes in at index 0, ahead of the entries.
            ToolStripHelper.AddFilterTextBox(strip.Items);
            var filter = Assert.IsType<ToolStripTextBox>(strip.Items[0]);
            // Matching ignores case ("hide" matches "Hide object"). "View" stays because its child
            // "Hide back" matches, while "Front" and "Colour" are hidden. Clearing the text shows
            // everything again.
            filter.Text = "hide";

            Assert.True(hide.Available);
            Assert.True(view.Available);
            Assert.False(front.Available);
            Assert.True(back.Available);
            Assert.False(other.Available);

            filter.Text = "";
            Assert.True(other.Available);
        }
    }
}
