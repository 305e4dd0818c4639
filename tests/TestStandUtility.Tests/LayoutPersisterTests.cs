/*
 * Checks that layout saved through one application manager is read back through a new one in the
 * same temporary TestStand environment. For split containers and insertion palettes this covers
 * size, collapsed panels, splitter distance and palette layout. For forms and panels it covers
 * bounds and window state. Loads take the controls in the order they were saved, and a load given
 * a different number of controls changes nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.UI.Ax;
using NationalInstruments.TestStand.Utility;
using Xunit;

namespace TestStandUtility.Tests
{
    public class LayoutPersisterTests
    {
        [Fact]
        public void SizesSavedByOneApplicationManagerLoadInTheNext()
        {
            using (new TestStandEnvironment())
            {
                SplitContainer split = new SplitContainer { Size = new Size(400, 300) };
                split.SplitterDistance = 120;
                split.Panel2Collapsed = true;
                AxInsertionPalette palette = new AxInsertionPalette { Size = new Size(50, 60), PaletteLayout = "Steps;Flow" };
                LayoutPersister.SaveSizes(new AxApplicationMgr(), split, palette);

                // Starts from a different size, so the asserted 400 by 300 can only come from the
                // saved values.
                SplitContainer loadedSplit = new SplitContainer { Size = new Size(10, 10) };
                AxInsertionPalette loadedPalette = new AxInsertionPalette();
                LayoutPersister.LoadSizes(new AxApplicationMgr(), loadedSplit, loadedPalette);
                Assert.Equal(new Size(400, 300), loadedSplit.Size);
                Assert.True(loadedSplit.Panel2Collapsed);
                // Only the panel that was saved collapsed is restored collapsed; the other panel
                // stays open.
                Assert.False(loadedSplit.Panel1Collapsed);
                Assert.Equal(120, loadedSplit.SplitterDistance);
                Assert.Equal(new Size(50, 60), loadedPalette.Size);
                Assert.Equal("Steps;Flow", loadedPalette.PaletteLayout);

                // A stored count that differs from the controls loads nothing.
                Control other = new Control { Size = new Size(5, 5) };
                LayoutPersister.LoadSizes(new AxApplicationMgr(), other);
                // The size given at construction is kept because nothing was applied.
                Assert.Equal(new Size(5, 5), other.Size);
            }
        }

        [Fact]
        public void BoundsSavedByOneApplicationManagerLoadInTheNext()
        {
            using (new TestStandEnvironment())
            {
                // A manual start position keeps the form at the given bounds instead of letting
                // Windows Forms choose where to place it.
                Form form = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(10, 20, 300, 200) };
                Panel panel = new Panel { Bounds = new Rectangle(1, 2, 30, 40) };
                LayoutPersister.SaveBounds(new AxApplicationMgr(), form, panel);

                // Manual again, so the loaded bounds are not replaced by default placement.
                Form loadedForm = new Form { StartPosition = FormStartPosition.Manual };
                Panel loadedPanel = new Panel();
                LayoutPersister.LoadBounds(new AxApplicationMgr(), loadedForm, loadedPanel);
                Assert.Equal(new Rectangle(10, 20, 300, 200), loadedForm.Bounds);
                // The Normal window state is restored along with the bounds.
                Assert.Equal(FormWindowState.Normal, loadedForm.WindowState);
                Assert.Equal(new Rectangle(1, 2, 30, 40), loadedPanel.Bounds);

                // A saved maximized state reaches a form that is not shown yet, and leaves it hidden.
                LayoutPersister.SaveBounds(new AxApplicationMgr(), "Maximized", new Form { WindowState = FormWindowState.Maximized });
                Form hiddenForm = new Form();
                // Loads under the same name the state was saved with; the saved form was never
                // shown either.
                LayoutPersister.LoadBounds(new AxApplicationMgr(), "Maximized", hiddenForm);
                Assert.Equal(FormWindowState.Maximized, hiddenForm.WindowState);
                Assert.False(hiddenForm.Visible);
            }
        }
    }
}
