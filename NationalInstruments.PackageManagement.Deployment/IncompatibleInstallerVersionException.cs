using System;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When the deployment process encounters a deployment that it is not compatible with.
    /// </summary>
    public class IncompatibleInstallerVersionException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IncompatibleInstallerVersionException"/> class.
        /// </summary>
        /// <param name="installerVersion">The incompatible installer's schema version.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public IncompatibleInstallerVersionException(
            string installerVersion,
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.IncompatibleInstallerVersion, packageManager, new[] { installerVersion }, innerExceptions)
        {
        }
    }
}
