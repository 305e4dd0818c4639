using System.Drawing;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Interop.UI.Ax;
using NationalInstruments.TestStand.Utility;
using Xunit;

namespace TestStandUtility.Tests
{
    public class SplittersTests
    {
        // Pane sizes when closed: a TestStand control with all borders of width 4 and a frame of 2 is 2*4 + 2*2 = 12
        // wide; an ordinary control is 1. A pane below closed size + 5 counts as closed.
        [Fact]
        public void DragSplitterMovesTheSharedEdgeAndStopsAtTheClosedSize()
        {
            AxSequenceView master = new AxSequenceView { Bounds = new Rectangle(0, 0, 100, 100) };
            Panel slave = new Panel { Bounds = new Rectangle(100, 0, 200, 100) };
            // The master's right edge moves to x=150, and the slave's left edge follows. The
            // slave's right edge stays at 300, so it is 150 wide.
            Splitters.DragSplitter(master, slave, 0, 0, 150, 100, (long)VisibleBordersConstants.VB_Right);
            Assert.Equal(new Rectangle(0, 0, 150, 100), master.Bounds);
            Assert.Equal(new Rectangle(150, 0, 150, 100), slave.Bounds);
            // Past the slave's right edge the slave closes to its closed size (1).
            Splitters.DragSplitter(master, slave, 0, 0, 298, 100, (long)VisibleBordersConstants.VB_Right);
            // The requested width of 298 leaves the slave 2, which is below 1 + 5. The slave
            // closes to 1 at x=299 and the master takes the other 299.
            Assert.Equal(new Rectangle(0, 0, 299, 100), master.Bounds);
            Assert.Equal(new Rectangle(299, 0, 1, 100), slave.Bounds);

            AxListBar left = new AxListBar { Bounds = new Rectangle(0, 0, 100, 100) };
            AxReportView right = new AxReportView { Bounds = new Rectangle(100, 0, 100, 100) };
            // With VB_Left the master's left edge is dragged. The master moves to x=60 and the
            // left pane shrinks to 60.
            Splitters.DragSplitter(right, left, 60, 0, 140, 100, (long)VisibleBordersConstants.VB_Left);
            Assert.Equal(new Rectangle(60, 0, 140, 100), right.Bounds);
            Assert.Equal(new Rectangle(0, 0, 60, 100), left.Bounds);
            // Closing the master itself is prevented: it keeps its closed size.
            Splitters.DragSplitter(right, left, 195, 0, 5, 100, (long)VisibleBordersConstants.VB_Left);
            // A width of 5 is below 12 + 5, so the master keeps 12 and stays anchored at its right
            // edge of 200, at x=188.
            Assert.Equal(new Rectangle(188, 0, 12, 100), right.Bounds);

            AxVariablesView top = new AxVariablesView { Bounds = new Rectangle(0, 0, 100, 100) };
            AxExpressionEdit bottom = new AxExpressionEdit { Bounds = new Rectangle(0, 100, 100, 100) };
            // A top edge at y=5 leaves the top pane 5, below 12 + 5, so it closes to 12. The
            // bottom pane then starts at 12 with height 188.
            Splitters.DragSplitter(bottom, top, 0, 5, 100, 195, (long)VisibleBordersConstants.VB_Top);
            Assert.Equal(new Rectangle(0, 12, 100, 188), bottom.Bounds);
            Assert.Equal(new Rectangle(0, 0, 100, 12), top.Bounds);
            Splitters.DragSplitter(top, bottom, 0, 0, 50, 50, (long)VisibleBordersConstants.VB_Bottom);
            Assert.Equal(new Rectangle(0, 0, 50, 50), top.Bounds);
            // On the slave only the shared edge moves to y=50. The slave's width of 100 and its
            // bottom at 200 stay.
            Assert.Equal(new Rectangle(0, 50, 100, 150), bottom.Bounds);
        }

        [Fact]
        public void DivideSpaceBetweenPanesScalesOpenPanesAndKeepsClosedOnes()
        {
            AxListBox closed = new AxListBox { Width = 14 };
            Panel first = new Panel { Width = 100 };
            Panel second = new Panel { Width = 300 };
            // The panes span 10 to 822. The closed pane, 14 wide and below 12 + 5, gets 12. The
            // open panes share the remaining 800 in their 100:300 ratio, giving 200 and 600.
            Splitters.DivideSpaceBetweenPanes(true, 10, 822, closed, first, second);
            Assert.Equal(new[] { 10, 22, 222 }, new[] { closed.Left, first.Left, second.Left });
            Assert.Equal(new[] { 12, 200, 600 }, new[] { closed.Width, first.Width, second.Width });

            // When every pane is closed the first opens again and takes the rest; a pane with no border facing the
            // splitter closes to its frame (2).
            AxInsertionPalette a = new AxInsertionPalette { Height = 5 };
            AxInsertionPalette b = new AxInsertionPalette { Height = 13 };
            a.Borders.VisibleBorders = (int)(VisibleBordersConstants.VB_Left | VisibleBordersConstants.VB_Right);
            Splitters.DivideSpaceBetweenPanes(false, 0, 100, a, b);
            // Both panes start closed: a at 5 is below 2 + 5, and b at 13 is below 12 + 5. b keeps
            // its 12, and a reopens with 100 - 12 = 88.
            Assert.Equal(new[] { 88, 12 }, new[] { a.Height, b.Height });
            Assert.Equal(88, b.Top);
        }
    }
}
