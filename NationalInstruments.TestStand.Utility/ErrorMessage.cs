using System;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Interop.UI.Ax;
using System.Windows.Forms;

namespace NationalInstruments.TestStand.Utility
{
    public static class ErrorMessage
    {
        /// <summary>
        /// Returns errorMessage with the engine's description and the formatted error code appended
        /// after a blank line, each only when the message does not already contain it. With no
        /// engine the message comes back unchanged.
        /// </summary>
        public static string AppendCodeAndDescription(AxApplicationMgr applicationMgr, string errorMessage, long errorCode)
        {
            Engine engine = applicationMgr.GetEngine();
            if (engine != null)
            {
                string description;
                string sCode = errorCode.ToString(System.Globalization.CultureInfo.CurrentCulture);
                bool haveDescription = engine.GetErrorString((TSError)errorCode, out description);
                object unused;
                String errorCodeString = engine.GetResourceString("TSUI_APPLICATION_MGR", "ERROR_CODE", "", out unused);
                // The same culture-formatted sCode fills the %1 placeholder and is used in the
                // containment check below, so both see the same text.
                errorCodeString = errorCodeString.Replace("%1", sCode);
                string append = "";

                //This is slightly convoluted:
                // If the error message does not contain the description, and we have one, then append.
                // Or if the error message was empty, but we have a description, then append regardless of what it is.
                if (errorMessage.IndexOf(description, StringComparison.Ordinal) < 0)
                {
                    if (haveDescription || errorMessage.Length == 0)
                    {
                        append += description;
                    }
                }
                if (errorMessage.IndexOf(sCode, StringComparison.Ordinal) < 0)
                {
                    append += errorCodeString;
                }

                if (append.Length > 0)
                {
                    errorMessage += "\n\n" + append;
                }
            }
            return errorMessage;
        }
    }
}
