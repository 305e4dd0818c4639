// Stand-in for TestStand's UI interop assembly (NI's ActiveX controls): the manager and the border settings of the
// controls, only the members the TestStand Utility calls.
using System;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Interop.UI
{
    [Flags]
    public enum VisibleBordersConstants
    {
        VB_Left = 1,
        VB_Right = 2,
        VB_Top = 4,
        VB_Bottom = 8,
    }

    public interface IApplicationMgr
    {
        Engine GetEngine();
        void LocalizeAllControls(string category);
    }

    public class ApplicationMgr : IApplicationMgr
    {
        private Engine engine;

        // The form whose TestStand controls LocalizeAllControls localizes: the one that holds the AxApplicationMgr.
        internal Control Host { get; set; }

        public Engine GetEngine()
        {
            return engine ?? (engine = new EngineClass());
        }

        public void LocalizeAllControls(string category)
        {
            Form form = Host == null ? null : Host.FindForm();
            if (form != null)
                LocalizeTestStandControls(form.Controls, category);
        }

        private void LocalizeTestStandControls(Control.ControlCollection controls, string category)
        {
            foreach (Control control in controls)
            {
                object found;
                string text = GetEngine().GetResourceString(category, control.Text, "", out found);
                if (control is Ax.AxTestStandControl && (bool)found)
                    control.Text = text;
                LocalizeTestStandControls(control.Controls, category);
            }
        }
    }

    public class Borders
    {
        public int VisibleBorders { get; set; } = (int)(VisibleBordersConstants.VB_Left | VisibleBordersConstants.VB_Right | VisibleBordersConstants.VB_Top | VisibleBordersConstants.VB_Bottom);

        public int BorderWidth { get; set; } = 4;

        // The thickness of the control's 3D frame, which this stand-in does not draw.
        public void GetFrameThickness(out int width, out int height)
        {
            width = 2;
            height = 2;
        }
    }
}
