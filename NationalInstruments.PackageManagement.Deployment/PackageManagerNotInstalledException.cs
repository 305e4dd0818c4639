using System;
using System.Linq;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a {nipm} deployment product fails because no version of {nipm} is installed.
    /// </summary>
    public class PackageManagerNotInstalledException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageManagerNotInstalledException"/> class.
        /// </summary>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public PackageManagerNotInstalledException(
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.PackageManagerNotInstalled, packageManager, Enumerable.Empty<string>(),
                innerExceptions)
        {
        }
    }
}
