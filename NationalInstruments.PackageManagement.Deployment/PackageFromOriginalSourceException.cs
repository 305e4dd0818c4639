using System;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product's original source source export fails.
    /// </summary>
    public class PackageFromOriginalSourceException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageFromOriginalSourceException"/> class.
        /// </summary>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public PackageFromOriginalSourceException(
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentPackageFromOriginalSource, packageManager, new string[] { },
                innerExceptions)
        {
        }
    }
}
