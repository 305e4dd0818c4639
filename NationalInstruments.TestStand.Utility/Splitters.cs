using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Interop.UI.Ax;

namespace NationalInstruments.TestStand.Utility
{
    /// <summary>
    /// Splitter layout for TestStand ActiveX panes. Sizes are measured along the splitter axis:
    /// width for a vertical splitter, height otherwise.
    /// </summary>
    public static class Splitters
    {
        // Handles the case of not drawing the splitter.
        // Occurs when there are no visible borders inbetween the panes.
        static int NumBorders(Borders borders, bool verticalBorders)
        {
            // Only the two borders across the splitter axis are counted, so the result is 0, 1 or
            // 2.
            VisibleBordersConstants vb = (VisibleBordersConstants)borders.VisibleBorders;
            int count = 0;
            if (verticalBorders)
            {
                if((vb & VisibleBordersConstants.VB_Left) != 0) count++;
                if((vb & VisibleBordersConstants.VB_Right) !=0) count++;
            }
            else
            {
                if((vb & VisibleBordersConstants.VB_Top) != 0) count++;
                if((vb & VisibleBordersConstants.VB_Bottom) != 0) count++;
            }
            return count;
        }

        static Borders GetBorders(Control c)
        {
            if (c is AxSequenceView)
            {
                return ((AxSequenceView)c).Borders;
            }
            else if (c is AxListBox)
            {
                return ((AxListBox)c).Borders;
            }
            else if (c is AxVariablesView)
            {
                return ((AxVariablesView)c).Borders;
            }
            else if (c is AxReportView)
            {
                return ((AxReportView)c).Borders;
            }
            else if (c is AxListBar)
            {
                return ((AxListBar)c).Borders;
            }
            else if (c is AxExpressionEdit) 
            {
                return ((AxExpressionEdit)c).Borders;
            }
            else if (c is AxInsertionPalette)
            {
                return ((AxInsertionPalette)c).Borders;
            }
            // Other controls have no Borders. Callers treat null as no border.
            return null;
        }

        static int BorderThickness(Borders borders, bool verticalBorders)
        {
            if (borders == null)
                return 0;
            // For example, both side borders visible with BorderWidth 2 gives 4.
            return NumBorders(borders, verticalBorders) * borders.BorderWidth;
        }

        /// <summary>
        /// The size a pane keeps when closed. For example, border thickness 4 and frame 3 gives 4 +
        /// 2*3 = 10. With no visible border it is 3, and a control without Borders gets 1 pixel.
        /// </summary>
        static int PaneSizeWhenClosed(Control c, bool verticalBorders)
        {
            int thickness = 0;
            Borders borders = GetBorders(c);
            if (borders != null)
            {
                int bt = BorderThickness(borders, verticalBorders);
                thickness += bt;
                int fwidth, fheight;
                borders.GetFrameThickness(out fwidth, out fheight);
                if (bt > 0)
                {
                    if (verticalBorders)
                        thickness += fheight * 2;
                    else
                        thickness += fwidth * 2;
                }
                else
                {
                    if (verticalBorders)
                        thickness += fheight;
                    else
                        thickness += fwidth;
                }
            }
            else
            {
                thickness += 1;
            }
            return thickness;
        }

        static void ClosePaneExactly(Control c, bool verticalSplitter)
        {
            int width = PaneSizeWhenClosed(c, verticalSplitter);
            if (verticalSplitter)
                c.Width = width;
            else
                c.Height = width;
        }

        #region Threshold at which a pane is considered "closed"

        /// <summary>
        /// A pane within 5 pixels of its closed size counts as closed. A closed size of 10 gives a
        /// threshold of 15, so 14 is closed and 15 is open.
        /// </summary>
        static int GapBetweenOpenAndFullyClosed { get { return 5; } }
        static int MinOpenSize(Control c, bool verticalSplitter)
        {
            return PaneSizeWhenClosed(c, verticalSplitter) + GapBetweenOpenAndFullyClosed;
        }

        static bool IsPaneClosed(Control c, bool verticalSplitter)
        {
            // c is considered closed when it is close enough, as defined by GapBetweenOpenAndFullyClosed above.
            int minSize = MinOpenSize(c, verticalSplitter);
            if (verticalSplitter)
                return c.Width < minSize;
            else
                return c.Height < minSize;
        }

        #endregion

        /// <summary>
        /// Applies a drag to master, whose proposed bounds are newX, newY, newWidth and newHeight,
        /// and gives the space freed or taken to slave. bordersChanged flags which edges moved.
        /// Dragging into either pane's threshold snaps that pane to its closed size, so no sliver
        /// is left.
        /// </summary>
        public static void DragSplitter(Control master, Control slave, int newX, int newY, int newWidth, int newHeight, long bordersChanged)
        {
            int slaveClosedWidth = PaneSizeWhenClosed(slave, true);
            int slaveClosedHeight = PaneSizeWhenClosed(slave, false);

            int slaveThreshWidth = MinOpenSize(slave, true);
            int slaveThreshHeight = MinOpenSize(slave, false);

            int masterClosedWidth = PaneSizeWhenClosed(master, true);
            int masterClosedHeight = PaneSizeWhenClosed(master, false);

            int masterThreshWidth = MinOpenSize(master, true);
            int masterThreshHeight = MinOpenSize(master, false);
            
            
            // Rectangle is a struct, so this copy is edited freely and slave is only updated at
            // the end.
            System.Drawing.Rectangle slaveBounds = slave.Bounds;

            if ((bordersChanged & (long)VisibleBordersConstants.VB_Right) != 0)
            {
                // Change the Left of the Master Window, newX, in such a way the Right of the Master 
                // doesn't go past the right edge of the visible portion of the Slave.
                // If it does, then we must adjust the width of the Master accordingly.
                // Note: the VB_Right case is the same as mouse flag HTLEFT.
                if ((newWidth + newX) > (slave.Right - slaveThreshWidth))
                {
                    // This snaps slave shut. For example, slave.Right 300 and a closed width of 10
                    // put master's right edge at 290.
                    newWidth = slave.Right - slaveClosedWidth - newX;
                }
                // prevent master from closing
                else if (newWidth < masterThreshWidth)
                {
                    newWidth = masterClosedWidth;
                }

                // Slave takes the span from master's new right edge to its own unchanged right
                // edge.
                slaveBounds.Width = slaveBounds.Right - (newX + newWidth);
                slaveBounds.X = newX + newWidth;

            }
            if ((bordersChanged & (long)VisibleBordersConstants.VB_Left) != 0)
            {
                // Change the Right of the Master Window in such a way the Left of the Master 
                // doesn't go past the left edge of the visible portion of the Slave.
                // If it does, then we must adjust the width of the Master accordingly.
                // Note: the VB_Left case is the same as mouse flag HTRIGHT.

                if (newX < slave.Left + slaveThreshWidth)
                {
                    newX = slave.Left + slaveClosedWidth;
                    newWidth = master.Right - newX;
                }
                // prevent master from closing
                else if (newWidth < masterThreshWidth)
                {
                    newX = master.Right - masterClosedWidth;
                    newWidth = masterClosedWidth;
                }
                // Slave keeps its left edge and ends where master now begins.
                slaveBounds.Width = newX - slave.Left;

            }
            if ((bordersChanged & (long)VisibleBordersConstants.VB_Top) != 0)
            {
                // Change the Top of the Master Window in such a way the Top of the Master 
                // doesn't go past the top edge of the visible portion of the Slave.
                // If it does, then we must adjust the height of the Master accordingly.
                // Note: the VB_Top case is the same as mouse flag HTBOTTOM.
                if (newY < slave.Top + slaveThreshHeight)
                {
                    newY = slave.Top + slaveClosedHeight;
                    newHeight = master.Bottom - newY;
                }
                // prevent master from closing
                else if (newHeight < masterThreshHeight)
                {
                    newY = master.Bottom - masterClosedHeight;
                    newHeight = masterClosedHeight;
                }
                // Slave keeps its top edge and ends where master now begins.
                slaveBounds.Height = newY - slave.Top;
            }
            if ((bordersChanged & (long)VisibleBordersConstants.VB_Bottom) != 0)
            {
                // Change the Bottom of the Master Window, newY, in such a way the Bottom of the Master 
                // doesn't go past the bottom edge of the visible portion of the Slave.
                // If it does, then we must adjust the height of the Master accordingly.
                // Note: the VB_Bottom case is the same as mouse flag HTTOP.
                if (newY + newHeight > slave.Bottom - slaveThreshHeight)
                {
                    newHeight = slave.Bottom - slaveClosedHeight - newY;
                }
                // prevent master from closing
                else if (newHeight < masterThreshHeight)
                {
                    newHeight = masterClosedHeight;
                }
                slaveBounds.Height = slave.Bottom - (newY + newHeight);
                slaveBounds.Y = newY + newHeight;
            }
            master.Bounds = new System.Drawing.Rectangle(newX, newY, newWidth, newHeight);
            slave.Bounds = slaveBounds;
        }

        /// <summary>
        /// Lays panes end to end from spaceStart along the splitter axis, in parameter order.
        /// Closed panes snap to their closed size, and open panes are scaled in proportion to their
        /// current sizes to fill the rest. panes must hold at least one control.
        /// </summary>
        public static void DivideSpaceBetweenPanes(bool verticalSplitter, int spaceStart, int spaceEnd, params Control[] panes)
        {
            int paneMinSize = 0;  // Part of the space from spaceStart to spaceEnd Reserved for closed panes.
            int openPanesSize = 0; // Current total size of the open panes
            int paneSize = 0;     // Minimum space required by the open panes

            int space = (spaceEnd - spaceStart);

            List<Control> closedPanes = new List<Control>();
            List<Control> openPanes = new List<Control>();
            foreach (Control c in panes)
            {
                if (IsPaneClosed(c, verticalSplitter))
                {
                    // Make sure c is set to exactly the size when closed.
                    ClosePaneExactly(c, verticalSplitter);

                    closedPanes.Add(c);
                }
                else
                {
                    openPanes.Add(c);
                }
            }
            // If all the panes are closed, we have to expand one pane back to its open state
            // otherwise the GUI looks bad, because of the way this routine scales all the open panes
            if (openPanes.Count == 0)
            {
                // The first closed pane is reopened. As the only open pane it receives all of
                // paneSpace below.
                openPanes.Add(closedPanes[0]);
                closedPanes.RemoveAt(0);
            }

            // Determine the minimum size of the closed panes
            foreach (Control c in closedPanes)
            {
                paneMinSize += PaneSizeWhenClosed(c, verticalSplitter);
            }

            foreach (Control c in openPanes)
            {
                paneSize += PaneSizeWhenClosed(c, verticalSplitter);
                if (verticalSplitter)
                    openPanesSize += c.Width;
                else
                    openPanesSize += c.Height;
            }

            // Open panes never get less in total than the sum of their closed sizes, even if the
            // result runs past spaceEnd. For example, space 500 with 20 taken by closed panes
            // leaves 480.
            int paneSpace = Math.Max(space - paneMinSize, paneSize);

            // Step 3: Divide the space
            foreach (Control c in openPanes)
            {
                // Scaling rounds to the nearest pixel. Widths 100 and 300 scaled into 480 become
                // 120 and 360. Because each pane is rounded separately, the total can be off by a
                // pixel or so.
                if(verticalSplitter)
                    c.Width = (int)(((double)c.Width * paneSpace)/openPanesSize + 0.5);
                else
                    c.Height = (int)(((double)c.Height * paneSpace)/openPanesSize + 0.5);
            }

            // Final Step: Adjust top and left locations assocaiated with the previously modified widths and heights
            foreach (Control c in panes)
            {
                // Every pane, closed ones included, is positioned from the sizes just set.
                // spaceStart is reused as the running edge.
                if (verticalSplitter)
                {
                    c.Left = spaceStart;
                    spaceStart = c.Right;
                }
                else
                {
                    c.Top = spaceStart;
                    spaceStart = c.Bottom;
                }
            }
        }
    }
}
