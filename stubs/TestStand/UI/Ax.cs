// Stand-in for TestStand's UI.Ax interop assembly (NI's ActiveX controls wrapped for Windows Forms): plain controls with
// the members the TestStand Utility calls. The AxApplicationMgr's ConfigFile is TestStandUI.cfg in the engine's
// configuration folder (see the API stand-in), read the first time ConfigFile is used and written by WriteFile.
using System.IO;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Interop.UI.Ax
{
    public class AxTestStandControl : Control
    {
        public Borders Borders { get; } = new Borders();
    }

    public class AxApplicationMgr : Control
    {
        private readonly ApplicationMgr ocx = new ApplicationMgr();
        private PropertyObjectFile configFile;

        public AxApplicationMgr()
        {
            ocx.Host = this;
        }

        public Engine GetEngine()
        {
            return ocx.GetEngine();
        }

        public object GetOcx()
        {
            return ocx;
        }

        public PropertyObjectFile ConfigFile
        {
            get { return configFile ?? (configFile = new PropertyObjectFile(Path.Combine(GetEngine().ConfigDirectory, "TestStandUI.cfg"))); }
        }
    }

    public class AxSequenceView : AxTestStandControl { }
    public class AxListBox : AxTestStandControl { }
    public class AxVariablesView : AxTestStandControl { }
    public class AxReportView : AxTestStandControl { }
    public class AxListBar : AxTestStandControl { }
    public class AxExpressionEdit : AxTestStandControl { }

    public class AxInsertionPalette : AxTestStandControl
    {
        public string PaletteLayout { get; set; } = "";
    }
}
