/*
 * Shows a Windows Forms window holding a TestStand application manager, a list bar and a sequence
 * view, started through LaunchProtected with ShowError as its console error reporter. The form is
 * localized, then its saved bounds and splitter sizes are loaded through LayoutPersister before it
 * is shown, and they are saved again when it closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.UI.Ax;
using NationalInstruments.TestStand.Utility;

namespace UtilityExample
{
    // A small TestStand user interface: run it with "/env <file.tsenv>" to choose the TestStand environment and
    // "/quit" to close it as soon as it is shown. Its layout is saved when it closes and restored at the next start.
    public static class Program
    {
        /// <summary>
        /// ActiveX controls such as these need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            LaunchTestStandApplicationInNewDomain.LaunchProtected(MainEntryPoint, args, "Utility Example", ShowError, parseArgs: true);
        }

        private static void ShowError(string caption, string message)
        {
            Console.Error.WriteLine(caption + ": " + message);
        }

        private static void MainEntryPoint(string[] args)
        {
            AxApplicationMgr applicationMgr = new AxApplicationMgr();
            AxListBar listBar = new AxListBar { Text = "Sequences", Dock = DockStyle.Fill };
            AxSequenceView sequenceView = new AxSequenceView { Dock = DockStyle.Fill };
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(listBar);
            split.Panel2.Controls.Add(sequenceView);
            // A manual start position makes Windows Forms keep the set Bounds, so the bounds
            // LoadBounds restores are not moved when the form is shown.
            Form form = new Form { Text = "Utility Example", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(50, 50, 640, 480) };
            form.Controls.Add(applicationMgr);
            form.Controls.Add(split);

            new Localizer(applicationMgr).LocalizeForm(form, "UTILITY_EXAMPLE", true);
            LayoutPersister.LoadBounds(applicationMgr, form);
            LayoutPersister.LoadSizes(applicationMgr, split);
            Console.WriteLine("{0}: bounds {1}, splitter at {2}, list bar \"{3}\"", form.Text, form.Bounds, split.SplitterDistance, listBar.Text);

            // Saving in FormClosing captures the size and splitter the user left, which the next
            // start's loads read back.
            form.FormClosing += (sender, e) =>
            {
                LayoutPersister.SaveBounds(applicationMgr, form);
                LayoutPersister.SaveSizes(applicationMgr, split);
                Console.WriteLine("Saved the layout, splitter at {0}", split.SplitterDistance);
            };
            // The match ignores case, so /QUIT works too; BeginInvoke queues Close on the message
            // loop, so Shown returns first and FormClosing, with its save, still runs.
            if (args.Contains("/quit", StringComparer.OrdinalIgnoreCase))
                form.Shown += (sender, e) => form.BeginInvoke(new MethodInvoker(form.Close));
            ApplicationWrapper.Run(form);
        }
    }
}
