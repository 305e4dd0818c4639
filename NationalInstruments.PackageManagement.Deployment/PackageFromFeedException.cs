using System;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product's package feed source export fails due to no package being found.
    /// </summary>
    public class PackageFromFeedException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageFromFeedException"/> class.
        /// </summary>
        /// <param name="feedUrl">The feed URL.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public PackageFromFeedException(
            string feedUrl,
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentPackageFromFeed, packageManager, new[] { feedUrl },
                innerExceptions)
        {
        }
    }
}
