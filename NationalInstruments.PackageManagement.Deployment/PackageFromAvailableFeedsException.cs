using System;
using System.Linq;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product's available feeds source export fails due to no package being found.
    /// </summary>
    public class PackageFromAvailableFeedsException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageFromAvailableFeedsException"/> class.
        /// </summary>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public PackageFromAvailableFeedsException(
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentPackageFromAvailableFeeds, packageManager, Enumerable.Empty<string>(),
                innerExceptions)
        {
        }
    }
}
