using System;
using System.Windows.Forms;

namespace NationalInstruments.TestStand.Utility
{
    /// <summary>
    /// Wraps Application.Run so that an AccessViolationException thrown while the message loop runs
    /// is swallowed, and the call returns as if the loop had ended normally.
    /// </summary>
    public static class ApplicationWrapper
    {
        public static void Run(Form form)
        {
            try
            {
                Application.Run(form);
            }
            catch (AccessViolationException)
            {
                // .NET will sometimes throw this exception if Application.Run
                // is called repreatedly in the same process.
            }
        }

        public static void Run(ApplicationContext appContext)
        {
            try
            {
                Application.Run(appContext);
            }
            catch (AccessViolationException)
            {
                // .NET will sometimes throw this exception if Application.Run
                // is called repreatedly in the same process.
            }
        }
    }
}
