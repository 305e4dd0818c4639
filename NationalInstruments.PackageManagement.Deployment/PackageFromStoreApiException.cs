using System;
using System.Linq;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product's store API source export fails due to no package being found.
    /// </summary>
    public class PackageFromStoreApiException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageFromStoreApiException"/> class.
        /// </summary>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public PackageFromStoreApiException(
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentPackageFromStoreApi, packageManager, Enumerable.Empty<string>(),
                innerExceptions)
        {
        }
    }
}
