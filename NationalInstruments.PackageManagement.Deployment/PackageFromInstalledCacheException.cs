using System;
using System.Linq;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product's installed cache source export fails due to no package being found.
    /// </summary>
    public class PackageFromInstalledCacheException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageFromInstalledCacheException"/> class.
        /// </summary>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public PackageFromInstalledCacheException(
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentPackageFromInstalledCache, packageManager, Enumerable.Empty<string>(),
                innerExceptions)
        {
        }
    }
}
