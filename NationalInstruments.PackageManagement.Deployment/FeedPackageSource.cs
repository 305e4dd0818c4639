/*
 * Resolves a main package and its dependencies within the given feeds, records them as the
 * provided packages and exports them into the installer's pool. Each feed path gets its own
 * locator strategy, created in the same order as the paths.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Exports a package and its dependencies out of one or more feeds into the installer's pool.
    /// </summary>
    public class FeedPackageSource : SelfContainedSource
    {
        private readonly PackageId _mainPackage;

        public FeedPackageSource(PackageId mainPackage, string feedPath)
            : this(mainPackage, new[] { feedPath })
        {
        }

        public FeedPackageSource(PackageId mainPackage, IEnumerable<string> feedPaths)
        {
            _mainPackage = mainPackage;
            FeedPaths = feedPaths.ToList();
            PackageLocatorStrategies = FeedPaths.Select(feedPath => (IPackageLocatorStrategy)new PackageFromFeedStrategy(feedPath)).ToList();
        }

        public IReadOnlyList<string> FeedPaths { get; }

        public override PackageId GetMainPackage()
        {
            return _mainPackage;
        }

        internal override async Task<Dictionary<PackageMetadata, string>> Export(DeploymentExportInformation exportInfo)
        {
            // The list is cleared so that repeated exports do not accumulate packages from earlier
            // runs.
            ProvidedPackages.Clear();
            // The dependency listing is limited to FeedPaths instead of all registered feeds.
            var packages = await PackageManagerHelper.ListDependenciesAsync(new[] { _mainPackage.PackageString }, Enumerable.Empty<string>(), false, true, exportInfo.PackageManager, FeedPaths);
            ProvidedPackages.AddRange(packages);
            // Cancellation is checked after the listing and before any package file is exported.
            exportInfo.CancellationToken.ThrowIfCancellationRequested();

            var exportedPackages = new Dictionary<PackageMetadata, string>();
            // A new context object is created for each call, so this export's pool export is not
            // tied to another's.
            await ExportPackagesToPool(packages, exportedPackages, new object(), exportInfo);
            return exportedPackages;
        }
    }
}
