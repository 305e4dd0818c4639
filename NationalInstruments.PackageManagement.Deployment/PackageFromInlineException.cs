using System;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product's inline package source export fails.
    /// </summary>
    public class PackageFromInlineException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageFromInlineException"/> class.
        /// </summary>
        /// <param name="packageFile">The package file path.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public PackageFromInlineException(
            string packageFile,
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentPackageFromInline, packageManager, new[] { packageFile },
                innerExceptions)
        {
        }
    }
}
