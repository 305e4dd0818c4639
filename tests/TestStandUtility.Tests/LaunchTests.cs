/*
 * Checks the launcher that runs an entry point in a separate application domain, catches what it
 * throws and reports it through a caption-and-message callback. ShowError collects each report in
 * errors, which is new for every test, so a test can assert exactly which reports were made. The
 * entry points below pass a result back through a process environment variable, throw, or return a
 * code. The last test checks how a /env switch is taken out of an argument array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;
using Xunit;

namespace TestStandUtility.Tests
{
    public class LaunchTests
    {
        private readonly List<string> errors = new List<string>();

        private void ShowError(string caption, string message)
        {
            errors.Add(caption + ": " + message);
        }

        // Runs in the new domain: reports the domain, the arguments and the engine's environment through the process environment.
        public static void EntryPoint(string[] args)
        {
            // An environment variable is used because it is process wide, so the value set inside
            // the other domain can be read back by the test in its own domain.
            Environment.SetEnvironmentVariable("LAUNCH_RESULT", AppDomain.CurrentDomain.FriendlyName + "|" + string.Join(",", args) + "|" + new EngineClass().ConfigDirectory);
        }

        public static int EntryPointReturnCode(string[] args)
        {
            if (args.Length == 0)
                throw new InvalidOperationException("no arguments");
            return args.Length;
        }

        public static void EntryPointClassNotRegistered()
        {
            // Throws a COM exception that carries the HRESULT for "Class not registered"; the
            // launcher is expected to report a version message in place of the raw text.
            throw new COMException("Class not registered", unchecked((int)0x80040154));
        }

        [Fact]
        public void LaunchProtectedRunsTheEntryPointInANewDomainWithTheEnvironmentFromTheArguments()
        {
            using (TestStandEnvironment environment = new TestStandEnvironment())
            {
                // Clears the environment-path variable, which Dispose also clears, so the
                // configuration directory in the result has to come from the /env switch in the
                // arguments.
                Environment.SetEnvironmentVariable("TESTSTAND_ENVIRONMENT_PATH", null);
                // With parseArgs true, the /env pair is removed before the entry point runs, so
                // the entry point sees only Test.seq.
                LaunchTestStandApplicationInNewDomain.LaunchProtected(EntryPoint, new[] { "/env", environment.EnvironmentPath, "Test.seq" }, "App", ShowError, parseArgs: true);
                Assert.Empty(errors);
                // A Cfg folder under the temporary directory shows that the engine in the new
                // domain used the environment file named in the arguments.
                Assert.Equal("TestStandAppDomain|Test.seq|" + System.IO.Path.Combine(environment.Directory, "Cfg"), Environment.GetEnvironmentVariable("LAUNCH_RESULT"));

#pragma warning disable CS0618
                // The obsolete Launch passes the arguments through untouched, /env included; only
                // the prefix is checked because its configuration directory is not asserted.
                LaunchTestStandApplicationInNewDomain.Launch(EntryPoint, new[] { "/env", "x.tsenv" });
#pragma warning restore CS0618
                Assert.StartsWith("TestStandAppDomain|/env,x.tsenv|", Environment.GetEnvironmentVariable("LAUNCH_RESULT"));
            }
        }

        [Fact]
        public void LaunchProtectedReturnCodeReturnsTheCodeOrMinus1000()
        {
            // The return code is the entry point's own result, 2 for two arguments, and no error
            // is reported.
            Assert.Equal(2, LaunchTestStandApplicationInNewDomain.LaunchProtectedReturnCode(EntryPointReturnCode, new[] { "a", "b" }, "App", ShowError));
            Assert.Empty(errors);
            // When the entry point throws, its message is reported under the caption and -1000 is
            // returned.
            Assert.Equal(-1000, LaunchTestStandApplicationInNewDomain.LaunchProtectedReturnCode(EntryPointReturnCode, new string[0], "App", ShowError));
            Assert.Equal(new[] { "App: no arguments" }, errors);
        }

        [Fact]
        public void ClassNotRegisteredBecomesTheActiveVersionMessage()
        {
            // Uses the overload without arguments; the report must name the caption at its end.
            LaunchTestStandApplicationInNewDomain.LaunchProtected(EntryPointClassNotRegistered, "Editor", ShowError);
            Assert.Single(errors);
            Assert.Contains("TestStand 2016 SP1 (16.1.0.52) must be the active version of TestStand to use the", errors[0]);
            Assert.EndsWith(" Editor.", errors[0]);
        }

        [Fact]
        public void ParseEnvironmentPathFromArgsTakesTheSwitchOut()
        {
            string[] args = { "-quit", "/ENV", "my.tsenv", "file.seq" };
            // The switch matches without regard to case, and it is removed together with its
            // value; the remaining arguments keep their order.
            Assert.Equal("my.tsenv", TSHelper.ParseEnvironmentPathFromArgs(ref args, false, null));
            Assert.Equal(new[] { "-quit", "file.seq" }, args);
            // After removal a second call finds no switch and returns null.
            Assert.Null(TSHelper.ParseEnvironmentPathFromArgs(ref args, false, null));
            string[] dangling = { "/env" };
            // A switch with no value after it yields null.
            Assert.Null(TSHelper.ParseEnvironmentPathFromArgs(ref dangling, false, null));
        }
    }
}
