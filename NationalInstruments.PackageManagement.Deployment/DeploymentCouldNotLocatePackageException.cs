using System;
using System.Collections.Generic;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a package required for exporting a deployment product could not be found.
    /// </summary>
    public class DeploymentCouldNotLocatePackageException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentCouldNotLocatePackageException"/> class.
        /// </summary>
        /// <param name="packageMetadata">The package metadata.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public DeploymentCouldNotLocatePackageException(PackageMetadata packageMetadata,
            PackageManager packageManager,
            params Exception[] innerExceptions) : this(
                new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture),
                packageManager, innerExceptions)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentCouldNotLocatePackageException"/> class.
        /// </summary>
        /// <param name="packageMetadata">The package metadata.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public DeploymentCouldNotLocatePackageException(PackageMetadata packageMetadata,
            PackageManager packageManager,
            IEnumerable<Exception> innerExceptions) : this(
                new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture),
                packageManager, innerExceptions)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentCouldNotLocatePackageException"/> class.
        /// </summary>
        /// <param name="packageId">The packageId.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public DeploymentCouldNotLocatePackageException(PackageId packageId,
            PackageManager packageManager,
            IEnumerable<Exception> innerExceptions) :
            base(NIPkgResult.DeploymentCouldNotLocatePackage, packageManager,
                new[] { packageId.PackageName, packageId.Version, packageId.Architecture }, innerExceptions)
        {
            // Both metadata constructors end up here with a PackageId built from the name, version
            // and architecture. Those three strings go to the message in that same order. A null
            // packageMetadata throws NullReferenceException before the base constructor runs.
            // Package keeps the whole id so callers can read it without parsing the message. The
            // params overload forwards its array as the IEnumerable, so both overloads produce the
            // same exception.
            Package = packageId;
        }

        /// <summary>
        /// Gets the package that is responsibile for the exception.
        /// </summary>
        public PackageId Package { get; }
    }
}
