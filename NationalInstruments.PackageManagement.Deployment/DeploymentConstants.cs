using NationalInstruments.PackageManagement.Core;
using System;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Constants for the Package Manager deployment schema.
    /// </summary>
    public static class DeploymentConstants
    {
        /// <summary>
        /// The highest supported Package Manager deployment schema version.
        /// </summary>
        public static readonly Version HighestSupportedInstallerSchemaVersion
            = new Version(NIPkgVersion.kNIPkgVersionStringCompiled);

    }
}
