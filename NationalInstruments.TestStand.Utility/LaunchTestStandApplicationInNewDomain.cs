using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Utility
{
    // This class contains functions that can launch TestStand applications safely. It is safer to use this class because only the new domain
    // is polluted with a TestStand engine. This allows running different versions of the engine at different times, because only one engine
    // can run at a time within a process. Any type of TestStand application can use these methods, including the Sequence Editor as well as
    // custom standalone user interfaces.
    public static class LaunchTestStandApplicationInNewDomain
    {
        // Delegate used to report an error that occurred while launching an application
        public delegate void DisplayErrorMessageDelegate(string caption, string message);

        // Delegates for entry points to launch TestStand applications (delegates needs to be public for MarshalByRefObject implementation of class TestStandApplication)
        public delegate void MainEntryPointDelegate();
        public delegate void MainEntryPointDelegateWithArgs(string[] args);
        public delegate int MainEntryPointDelegateWithArgsReturnCode(string[] args);

        // COM error returned when the required class is not registered
        private const int REGDB_E_CLASSNOTREG = unchecked((int)Win32.REGDB_E_CLASSNOTREG);

        [Obsolete("This method can throw exceptions when using an old 32-bit Engine. Use LaunchProtected instead.")]
        public static void Launch(MainEntryPointDelegateWithArgs entryPoint, string[] args)
        {
            // Exceptions from launching or from the entry point propagate to the caller.
            LaunchHelper(null, entryPoint, args, false);
        }

        [Obsolete("This method can throw exceptions when using an old 32-bit Engine. Use LaunchProtected instead.")]
        public static void Launch(MainEntryPointDelegate entryPoint)
        {
            LaunchHelper(entryPoint, null, null, false);
        }

        public static void LaunchProtected(MainEntryPointDelegateWithArgs entryPoint, string[] args, string applicationName, DisplayErrorMessageDelegate displayErrorMessage, bool parseArgs = false)
        {
            LaunchProtectedHelper(null, entryPoint, applicationName, args, displayErrorMessage, parseArgs);
        }

        public static void LaunchProtected(MainEntryPointDelegate entryPoint, string applicationName, DisplayErrorMessageDelegate displayErrorMessage)
        {
            LaunchProtectedHelper(entryPoint, null, applicationName, null, displayErrorMessage, false);
        }

        private static void LaunchProtectedHelper(MainEntryPointDelegate entryPoint, MainEntryPointDelegateWithArgs entryPointWithArgs, string applicationName, string[] args, DisplayErrorMessageDelegate displayErrorMessage, bool parseArgs)
        {
            try
            {
                LaunchHelper(entryPoint, entryPointWithArgs, args, parseArgs);
            }
            catch (Exception e)
            {
                // Exceptions from launching and from the entry point are reported through
                // displayErrorMessage and not rethrown.
                HandleLaunchProtectedException(e, applicationName, displayErrorMessage);
            }
        }

        // if launching or entryPoint throws an exception
        // LaunchProtectedReturnCode will return -1000
        public static int LaunchProtectedReturnCode(MainEntryPointDelegateWithArgsReturnCode entryPoint, string[] args, string applicationName, DisplayErrorMessageDelegate displayErrorMessage, bool parseArgs = false)
        {
            int retVal = 0;
            try
            {
                if (parseArgs)
                {
                    // Parsing runs before the engine is created, because the environment path only
                    // takes effect for an engine created afterwards. Args is passed by ref, so the
                    // parsed value can be taken out of it before it reaches the entry point.
                    SetEngineEnvironment(TSHelper.ParseEnvironmentPathFromArgs(ref args, false, null));
                }

                // Creating the engine here makes a missing registration fail with
                // REGDB_E_CLASSNOTREG before any domain exists, so HandleLaunchProtectedException
                // can replace the message. This reference is held until the new domain is
                // unloaded.
                Engine engine = new EngineClass();
                AppDomain domain = null;
                try
                {
                    domain = AppDomain.CreateDomain("TestStandAppDomain");
                    // The returned object is a proxy, so every call on it runs the entry point
                    // inside the new domain.
                    TestStandApplication testStandApplication = domain.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location, typeof(TestStandApplication).FullName) as TestStandApplication;
                    retVal = testStandApplication.CallEntryPointReturnCode(entryPoint, args);
                }
                finally
                {
                    // The domain is unloaded before the cleanup, so the COM objects it held are
                    // already unreachable when the collection runs.
                    if (domain != null)
                        AppDomain.Unload(domain);
                    CleanUpAfterNewAppDomainFinished(engine);
                }
            }
            catch (Exception e)
            {
                HandleLaunchProtectedException(e, applicationName, displayErrorMessage);
                // Returned both when launching fails and when the entry point throws; otherwise
                // the entry point's own return code passes through unchanged.
                return -1000; // Indicate non-zero error code
            }
            return retVal;
        }

        private static void LaunchHelper(MainEntryPointDelegate entryPoint, MainEntryPointDelegateWithArgs entryPointWithArgs, string[] args, bool parseArgs)
        {
            if (parseArgs)
            {
                SetEngineEnvironment(TSHelper.ParseEnvironmentPathFromArgs(ref args, false, null));
            }

            Engine engine = new EngineClass();
            AppDomain domain = null;
            try
            {
                domain = AppDomain.CreateDomain("TestStandAppDomain");
                TestStandApplication testStandApplication = domain.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location, typeof(TestStandApplication).FullName) as TestStandApplication;

                if (entryPoint != null)
                {
                    testStandApplication.CallEntryPoint(entryPoint);
                }
                else
                {
                    testStandApplication.CallEntryPoint(entryPointWithArgs, args);
                }
            }
            finally
            {
                if (domain != null)
                    AppDomain.Unload(domain);
                CleanUpAfterNewAppDomainFinished(engine);
            }
        }

        // Set the engine environment path that will be used when the new app domain creates an engine.
        public static void SetEngineEnvironment(string engineEnvironmentPath)
        {
            if (engineEnvironmentPath != null)
            {
                string trimEnvPath = engineEnvironmentPath.Trim();
                // A null, empty or whitespace-only path leaves the engine environment unchanged.
                if (trimEnvPath != string.Empty)
                {
                    EngineInitializationSettings engineSettings = new EngineInitializationSettingsClass();
                    engineSettings.SetEnvironmentPath(engineEnvironmentPath.Trim());
                }
            }
        }

        // Define a class inside the static class that is marshaled by reference and calls the entry point method.
        private class TestStandApplication : MarshalByRefObject
        {
            /// <summary>
            /// These methods run in the domain the object was created in, because callers hold only
            /// a proxy to it.
            /// </summary>
            public void CallEntryPoint(MainEntryPointDelegate entryPoint)
            {
                entryPoint();
            }
            public void CallEntryPoint(MainEntryPointDelegateWithArgs entryPoint, string[] args)
            {
                entryPoint(args);
            }

            public int CallEntryPointReturnCode(MainEntryPointDelegateWithArgsReturnCode entryPoint, string[] args)
            {
                return entryPoint(args);
            }
        }

        private static void HandleLaunchProtectedException(Exception e, string applicationName, DisplayErrorMessageDelegate displayErrorMessage)
        {
            //See if this was the error that occurs when the user is trying to launch the wrong 32-bit version of TestStand
            string errorMessage = e.Message;
            COMException comException = e as System.Runtime.InteropServices.COMException;
            // Only a class-not-registered error gets the longer message; any other error shows its
            // own text. The bitness named is that of the current process.
            if (comException != null && comException.ErrorCode == REGDB_E_CLASSNOTREG)
            {
                //Make a more helpful message
                string bitnessText = Environment.Is64BitProcess ? "64-bit" : "32-bit";
                errorMessage = String.Format(bitnessText + " TestStand {0} must be the active version of TestStand to use the " + bitnessText + " " + applicationName + ".", "2016 SP1 (16.1.0.52)");
            }

            displayErrorMessage(applicationName, errorMessage);
        }

        private static void CleanUpAfterNewAppDomainFinished(Engine engine)
        {
            // The new domain is unloaded so all objects
            // there are not valid anymore, must destroy all remaining references
            TSHelper.DoSynchronousGCForCOMObjectDestruction();
            // Drops the runtime callable wrapper's reference count to zero at once, however many
            // references were taken in this domain.
            Marshal.FinalReleaseComObject(engine); // Allow this instance of the engine to be freed
        }
    }
}
