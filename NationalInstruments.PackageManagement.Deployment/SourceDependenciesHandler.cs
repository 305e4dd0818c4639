using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Handles source dependencies.
    /// </summary>
    public class SourceDependenciesHandler
    {
        /// <summary>
        /// Keeps insertion order and allows duplicates, so a source added twice is returned twice
        /// by GetPaths.
        /// </summary>
        private List<InlinePackageSource> _sourceDependencies;

        /// <summary>
        /// Constructor
        /// </summary>
        public SourceDependenciesHandler()
        {
            _sourceDependencies = new List<InlinePackageSource>();
        }

        /// <summary>
        /// Adds a source dependency.
        /// </summary>
        /// <param name="dependencySource">Dependency source to add.</param>
        public void Add(InlinePackageSource dependencySource)
        {
            _sourceDependencies.Add(dependencySource);
        }

        /// <summary>
        /// Adds a list of source dependencies.
        /// </summary>
        /// <param name="dependencySources">List of dependencies to add.</param>
        public void Add(IEnumerable<InlinePackageSource> dependencySources)
        {
            _sourceDependencies.AddRange(dependencySources);
        }

        /// <summary>
        /// Clears the list of source dependencies.
        /// </summary>
        public void Clear()
        {
            _sourceDependencies.Clear();
        }

        /// <summary>
        /// Gets paths to source dependencies.
        /// </summary>
        /// <returns>Paths to source dependencies.</returns>
        public IEnumerable<string> GetPaths()
        {
            // The projection is lazy, so paths are read only when enumerated, and later Add or
            // Clear calls change what an unenumerated result yields.
            return _sourceDependencies.Select(packageSource => packageSource.PackagePath);
        }

        /// <summary>
        /// Returns true if the package metatada argument is one of the source dependencies and should be excluded from the output feed.
        /// </summary>
        /// <param name="packageMetadata">Package metadata to compare.</param>
        /// <returns>True if the package is a source dependency.</returns>
        public bool IsPackageASourceDependency(PackageMetadata packageMetadata)
        {
            // True as soon as any stored source matches; an empty list always gives false.
            return _sourceDependencies.Where(sourceDependency => IsSamePackage(sourceDependency, packageMetadata)).Count() > 0;
        }

        /// <summary>
        /// Matches on file name alone, ignoring directories and case, so "C:\a\Foo.nipkg" and
        /// "D:\feed\foo.nipkg" count as the same package.
        /// </summary>
        private static bool IsSamePackage(InlinePackageSource packageSource, PackageMetadata dependencyPackageMetadata)
        {
            var packageFilename = Path.GetFileName(packageSource.PackagePath);
            var dependencyFilename = Path.GetFileName(dependencyPackageMetadata.Filename);
            return string.Compare(packageFilename, dependencyFilename, true) == 0;
        }
    }
}
