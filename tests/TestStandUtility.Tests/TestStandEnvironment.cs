/*
 * Creates a uniquely named temporary folder with a Language subfolder holding Test.ini, and points
 * the engine at a Test.tsenv path in that folder. Disposal clears the environment-path variable
 * and deletes the folder with everything in it. Parallel test runs are switched off for the whole
 * assembly because this state is process wide, and concurrent tests would overwrite each other's
 * environment.
 */
using System;
using System.IO;
using NationalInstruments.TestStand.Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TestStandUtility.Tests
{
    // Points the TestStand stand-in at a temporary environment (its Cfg and Language folders) for one test.
    public sealed class TestStandEnvironment : IDisposable
    {
        public TestStandEnvironment(string languageFile = "")
        {
            // A GUID in the name keeps each test's folder apart from the folders of other tests
            // and runs.
            Directory = Path.Combine(Path.GetTempPath(), "tsenv-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Path.Combine(Directory, "Language"));
            File.WriteAllText(Path.Combine(Directory, "Language", "Test.ini"), languageFile);
            EnvironmentPath = Path.Combine(Directory, "Test.tsenv");
            LaunchTestStandApplicationInNewDomain.SetEngineEnvironment(EnvironmentPath);
        }

        public string Directory { get; }

        public string EnvironmentPath { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TESTSTAND_ENVIRONMENT_PATH", null);
            System.IO.Directory.Delete(Directory, true);
        }
    }
}
