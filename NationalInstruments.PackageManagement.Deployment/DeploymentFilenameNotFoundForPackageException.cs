using System;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a package's file name could not be found.
    /// </summary>
    public class DeploymentFilenameNotFoundForPackageException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentFilenameNotFoundForPackageException"/> class.
        /// </summary>
        /// <param name="packageMetadata">The package metadata.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public DeploymentFilenameNotFoundForPackageException(PackageMetadata packageMetadata,
            PackageManager packageManager,
            params Exception[] innerExceptions) : this(
                new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture),
                packageManager, innerExceptions)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentFilenameNotFoundForPackageException"/> class.
        /// </summary>
        /// <param name="packageId">The packageId.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public DeploymentFilenameNotFoundForPackageException(PackageId packageId,
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentFilenameNotFoundForPackage, packageManager,
                new[] { packageId.PackageName, packageId.Version, packageId.Architecture }, innerExceptions)
        {
            // The metadata constructor dereferences packageMetadata before the base constructor
            // runs, so a null value throws NullReferenceException. Name, version and architecture
            // go to the message in that order. Package keeps the whole id so handlers can read it
            // without parsing the message text.
            Package = packageId;
        }

        /// <summary>
        /// Gets the package that is responsibile for the exception.
        /// </summary>
        public PackageId Package { get; }
    }
}
