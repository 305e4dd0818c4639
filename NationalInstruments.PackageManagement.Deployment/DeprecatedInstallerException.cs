using System;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When the deployment process encounters and deployment that is no longer being supported.
    /// </summary>
    public class DeprecatedInstallerException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeprecatedInstallerException"/> class.
        /// </summary>
        /// <param name="installerTitle">The title.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public DeprecatedInstallerException(
            string installerTitle,
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeprecatedInstallerEncountered, packageManager, new[] { installerTitle },
                innerExceptions)
        {
        }
    }
}
