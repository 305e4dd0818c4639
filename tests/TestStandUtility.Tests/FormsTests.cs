/*
 * Exercises three helpers that work on Windows Forms objects: running a message loop until a form
 * closes, tiling forms in a grid over a rectangle, and appending a TestStand error code and
 * description to a message. The first two need no engine. The third creates an application manager
 * inside a temporary TestStand environment, which is disposed when the test ends.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI.Ax;
using NationalInstruments.TestStand.Utility;
using Xunit;

namespace TestStandUtility.Tests
{
    public class FormsTests
    {
        /// <summary>
        /// Builds a form whose Shown handler queues Close through BeginInvoke, so the close runs on
        /// the message loop after showing has finished. Run therefore sees the form shown and then
        /// closed, and returns without any user input.
        /// </summary>
        private static Form FormThatClosesWhenShown()
        {
            Form form = new Form();
            form.Shown += (sender, e) => form.BeginInvoke(new MethodInvoker(form.Close));
            return form;
        }

        [Fact]
        public void RunReturnsWhenTheFormCloses()
        {
            Form form = FormThatClosesWhenShown();
            // Run must return rather than block, and afterwards the form must be disposed, which
            // is what closing a form shown by the loop does.
            ApplicationWrapper.Run(form);
            Assert.True(form.IsDisposed);

            Form contextForm = FormThatClosesWhenShown();
            // Repeats the check through the ApplicationContext overload, with the closing form as
            // the context's main form.
            ApplicationWrapper.Run(new ApplicationContext(contextForm));
            Assert.True(contextForm.IsDisposed);
        }

        [Fact]
        public void TileWindowsGivesEachFormItsTile()
        {
            List<Form> forms = new List<Form> { new Form(), new Form(), new Form() };
            // Three forms over a 600 by 400 area give a two by two grid of 300 by 200 tiles,
            // filled left to right and then down, so the fourth tile stays empty.
            new Tiler().TileWindows(forms, new Rectangle(0, 0, 600, 400));
            Assert.Equal(new Rectangle(0, 0, 300, 200), forms[0].Bounds);
            Assert.Equal(new Rectangle(300, 0, 300, 200), forms[1].Bounds);
            Assert.Equal(new Rectangle(0, 200, 300, 200), forms[2].Bounds);

            Tiler tiler = new Tiler();
            tiler.SetNumTiles(5);
            int x, y;
            // Tile indices start at zero: with five tiles, index 4 is expected at column 1, row 1.
            tiler.GetTilePosition(4, out x, out y);
            Assert.Equal(new Point(1, 1), new Point(x, y));
        }

        [Fact]
        public void AppendCodeAndDescriptionAddsOnlyWhatTheMessageLacks()
        {
            using (new TestStandEnvironment())
            {
                AxApplicationMgr applicationMgr = new AxApplicationMgr();
                // This code has a description the engine knows; 42 below is a code it has none
                // for, so it gets the generic "Unknown error code." text.
                long code = (long)TSError.TS_Err_PropertyNotFound;
                string appended = "\n\nUnknown variable or property name. [Error Code: -17300]";
                // A message lacking both the description and the code gets a blank line, the
                // description and the bracketed code appended.
                Assert.Equal("Lookup failed" + appended, ErrorMessage.AppendCodeAndDescription(applicationMgr, "Lookup failed", code));
                string complete = "Unknown variable or property name. (-17300)";
                // A message that already holds the description and the code in parentheses comes
                // back unchanged.
                Assert.Equal(complete, ErrorMessage.AppendCodeAndDescription(applicationMgr, complete, code));
                // An unknown code: its description is appended only to an empty message.
                Assert.Equal("Oops\n\n [Error Code: 42]", ErrorMessage.AppendCodeAndDescription(applicationMgr, "Oops", 42));
                // With an empty message the result starts with the blank line and carries the
                // generic description.
                Assert.Equal("\n\nUnknown error code. [Error Code: 42]", ErrorMessage.AppendCodeAndDescription(applicationMgr, "", 42));
            }
        }
    }
}
