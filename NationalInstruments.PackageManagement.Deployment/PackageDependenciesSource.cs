/*
 * On Export, resolves the main package's dependency closure through the package manager, drops
 * packages the SourceDependenciesHandler marks as source dependencies, and records the rest in
 * ProvidedPackages. Non-EULA packages are then handled by OutputType: exported to the pool for
 * SelfContained, mapped to their feeds for Partial, or gathered into one generated feed for
 * AbsolutePartial. EULA packages go to the pool in every case. GetFeedDefinitions returns the
 * feeds filled by the last Export, so it is empty before any export and for SelfContained output.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    public class PackageDependenciesSource : SelfContainedSource, IFeedDefinitionProvider
    {
        private readonly PackageId _mainPackage;
        private List<MediaFeedDefinition> _feeds;

        public PackageDependenciesSource(PackageId mainPackage, SourceOutputType outputType)
        {
            _mainPackage = mainPackage;
            _feeds = new List<MediaFeedDefinition>();
            SourceDependenciesHandler = new SourceDependenciesHandler();
            OutputType = outputType;
            PackageLocatorStrategies = new List<IPackageLocatorStrategy> { new PackageFromDownloadCacheStrategy(), new PackageFromOriginalSourceStrategy(), new PackageFromAvailableStrategy(), new PackageFromStoreStrategy(), new PackageFromCacheStrategy() };
        }

        /// <remarks>
        /// This deprecated constructor is maintained for compatibility with existing clients. If
        /// backwards compatibility becomes unnecessary, please use the primary constructor that
        /// specifies an output type. Calling this constructor with partial = false creates a
        /// <see cref="SelfContainedSource"/> and with partial = true creates a 
        /// <see cref="PartialSource"/>.
        /// </remarks>
        [System.Obsolete("Constructor is deprecated, please use a constructor that specifies an output type instead.")]
        public PackageDependenciesSource(PackageId mainPackage, bool partial = false)
        : this(mainPackage, partial ? SourceOutputType.Partial : SourceOutputType.SelfContained) { }

        public bool AvailableDependencies { get; set; }

        public bool ExcludeEULAS { get; set; }

        public SourceDependenciesHandler SourceDependenciesHandler { get; }

        public override SourceOutputType OutputType { get; }

        public IEnumerable<MediaFeedDefinition> GetFeedDefinitions()
        {
            return _feeds;
        }

        public override PackageId GetMainPackage()
        {
            return _mainPackage;
        }

        internal override async Task<Dictionary<PackageMetadata, string>> Export(DeploymentExportInformation exportInfo)
        {
            // Clearing both collections makes a repeated Export replace earlier results instead of
            // appending to them.
            ProvidedPackages.Clear();
            _feeds.Clear();
            var sourceDependencies = SourceDependenciesHandler.GetPaths();
            // Both flags are negated, so with the defaults, AvailableDependencies false and
            // ExcludeEULAS false, this passes true and true, and EULAs are included.
            var allPackages = await PackageManagerHelper.ListDependenciesAsync(new[] { _mainPackage.PackageString }, sourceDependencies, !AvailableDependencies, !ExcludeEULAS, exportInfo.PackageManager);
            var packagesToExport = new List<PackageMetadata>();
            var eulasToExport = new List<PackageMetadata>();
            foreach (var pkg in allPackages)
            {
                // Source dependencies are neither provided nor exported; everything else is split
                // into EULAs and other packages.
                if (!SourceDependenciesHandler.IsPackageASourceDependency(pkg))
                {
                    ProvidedPackages.Add(pkg);
                    if (pkg.Plugin == NIPkgPlugin.Eula)
                    {
                        eulasToExport.Add(pkg);
                    }
                    else
                    {
                        packagesToExport.Add(pkg);
                    }
                }
            }

            exportInfo.CancellationToken.ThrowIfCancellationRequested();

            var exportedPackages = new Dictionary<PackageMetadata, string>();
            // The same dictionary and lock are handed to both pool exports, so main packages and
            // EULAs end up in one result.
            object exportedPackagesLock = new object();
            switch (OutputType)
            {
                case SourceOutputType.SelfContained:
                    await ExportPackagesToPool(packagesToExport, exportedPackages, exportedPackagesLock, exportInfo);
                    break;
                case SourceOutputType.Partial:
                    // Partial replaces the feed list with a new one, while AbsolutePartial appends
                    // its single feed to the list cleared above.
                    _feeds = await GetPackagesFeeds(packagesToExport, exportInfo);
                    break;
                case SourceOutputType.AbsolutePartial:
                    var partialFeed = await GenerateAbsolutePartialFeed(packagesToExport, exportInfo);
                    _feeds.Add(partialFeed);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(OutputType));
            }

            // Runs after the switch for every output type, so a Partial or AbsolutePartial export
            // returns only the EULA entries.
            await ExportPackagesToPool(eulasToExport, exportedPackages, exportedPackagesLock, exportInfo);

            return exportedPackages;
        }
    }
}
