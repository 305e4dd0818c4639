/*
 * Exports a single package file, given by its path, into the installer's pool, with a strategy
 * that takes the file from that path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Exports a package file given by its path into the installer's pool.
    /// </summary>
    public class InlinePackageSource : SelfContainedSource
    {
        private PackageMetadata _package;

        public InlinePackageSource(string packagePath)
        {
            PackagePath = packagePath;
        }

        public string PackagePath { get; }

        /// <summary>
        /// The metadata is read from the file synchronously on first use and cached. The first call
        /// to GetMainPackage therefore blocks on file access, and later changes to the file are not
        /// picked up.
        /// </summary>
        private PackageMetadata Package => _package ?? (_package = PackageManagerHelper.GetPackageMetadataFromFileAsync(PackagePath, null).GetAwaiter().GetResult());

        public override PackageId GetMainPackage()
        {
            return new PackageId(Package.PackageName, Package.Version, Package.Architecture);
        }

        internal override async Task<Dictionary<PackageMetadata, string>> Export(DeploymentExportInformation exportInfo)
        {
            ProvidedPackages.Clear();
            ProvidedPackages.Add(Package);
            // The strategy is built at export time from the package's identity and path, replacing
            // any strategies set before.
            PackageLocatorStrategies = new List<IPackageLocatorStrategy> { new PackageFromInlineStrategy(GetMainPackage(), PackagePath) };

            var exportedPackages = new Dictionary<PackageMetadata, string>();
            await ExportPackagesToPool(new[] { Package }, exportedPackages, new object(), exportInfo);
            return exportedPackages;
        }
    }
}
