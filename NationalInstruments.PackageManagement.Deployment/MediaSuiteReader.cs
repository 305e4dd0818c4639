using System;
using System.Runtime.Serialization.Json;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Tools;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Reads a suite.dat file and returns a suite definition.
    /// </summary>
    public static class MediaSuiteReader
    {
        /// <summary>
        /// Reads the suite definition from the specified suite.dat file.
        /// </summary>
        /// <param name="suiteFile">The path to the the suite.dat file.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <returns>The deserialized suite.</returns>
        public static MediaSuiteDefinition ReadSuite(string suiteFile, PackageManager packageManager)
        {
            // SelfContainedProduct is the only extra type handed to the JSON reader, so it is the
            // one derived type the reader is told it may create.
            Type[] knownTypes = { typeof(SelfContainedProduct) };
            return JsonReader<MediaSuiteDefinition>.ReadDefinition(suiteFile, packageManager, knownTypes);
        }
    }
}
