using System;
using System.Linq;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product's download cache source export fails due to no package being found.
    /// </summary>
    public class PackageFromDownloadCacheException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageFromDownloadCacheException"/> class.
        /// </summary>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public PackageFromDownloadCacheException(
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentPackageFromDownloadCache, packageManager, Enumerable.Empty<string>(),
                innerExceptions)
        {
        }
    }
}
