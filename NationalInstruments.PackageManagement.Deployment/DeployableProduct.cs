/*
 * Builds a product's suite-file definition by exporting its deployment sources in list order and
 * then adding the feeds the installer needs. Export clears the definition's feeds and packages and
 * the exported-package map. It then runs each source's Export, keeps the first path seen for each
 * package, and reports each package that got a file. After all sources, it takes the main
 * package's version and architecture from the exported package definitions and calls the
 * OnExported hook. Last, AddFeedsFromExportedSources creates one feed over the files written under
 * the pool directory and appends the feeds of sources that implement IFeedDefinitionProvider.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Tools;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// A product that an installer installs: a main package and the deployment sources that export it.
    /// </summary>
    public abstract class DeployableProduct
    {
        /// <summary>
        /// Export walks this list in order, so when two sources export the same package, the
        /// earlier source's path wins. FindStoreApiConfiguration likewise takes the first source
        /// that has a configuration.
        /// </summary>
        protected readonly List<DeploymentSource> _sources = new List<DeploymentSource>();

        /// <summary>
        /// Maps each exported package to the file the export wrote for it. An empty path means the
        /// source wrote no file: such a package is neither reported nor added to the pool feed.
        /// </summary>
        private Dictionary<PackageMetadata, string> _exportedPackages = new Dictionary<PackageMetadata, string>();

        /// <summary>
        /// Calls GetMainPackage on the source here, so a source that reads a package file does that
        /// read when the product is constructed.
        /// </summary>
        protected DeployableProduct(string name, string description, string majorVersion, DeploymentSource mainSource)
            : this(name, description, majorVersion, mainSource.GetMainPackage(), new[] { mainSource })
        {
        }

        protected DeployableProduct(string name, string description, string majorVersion, PackageId mainPackage, IEnumerable<DeploymentSource> sources)
        {
            // The definition starts with the identity of the given main package and with empty
            // feed and package lists. Export may replace the version and architecture.
            ProductDefinition = new MediaProductDefinition
            {
                Name = name,
                ShortDescription = description,
                MajorVersion = majorVersion,
                PackageName = mainPackage.PackageName,
                PackageVersion = mainPackage.Version,
                Architecture = mainPackage.Architecture,
                Feeds = new List<MediaFeedDefinition>(),
                Packages = new List<MediaPackageDefinition>()
            };
            // The sequence is enumerated once here, so later changes to the caller's collection
            // have no effect.
            _sources.AddRange(sources);
        }

        /// <summary>
        /// The product as the suite definition file describes it; after an export, with the main package's version and
        /// architecture, its feeds and its packages.
        /// </summary>
        public MediaProductDefinition ProductDefinition { get; }

        /// <summary>
        /// Whether the installer selects the product by default.
        /// </summary>
        public bool Preselect
        {
            // Preselect is kept only in the definition, so it is serialized together with the
            // product.
            get { return ProductDefinition.Preselect; }
            set { ProductDefinition.Preselect = value; }
        }

        /// <summary>
        /// Whether the product only names feeds and copies no package.
        /// </summary>
        public bool PartialOnly { get; protected set; }

        public void AddSource(DeploymentSource source)
        {
            // A source added after an Export takes part only in the next Export.
            _sources.Add(source);
        }

        /// <summary>
        /// Exports each source of the product, then the feeds of what they exported.
        /// </summary>
        public virtual async Task<MediaProductDefinition> Export(DeploymentExportInformation exportInfo, IProgress<ExportProgress> productProgressReporter)
        {
            string text = string.Format(CultureInfo.CurrentCulture, LocalizedStrings.DeploymentProgress_ExportingProduct, ProductDefinition.Name);
            productProgressReporter?.Report(new ExportProgress { Percentage = 0, Text = text });
            // The map and both lists are reset so that calling Export again does not keep the
            // previous run's packages and feeds.
            _exportedPackages = new Dictionary<PackageMetadata, string>();
            ProductDefinition.Feeds = new List<MediaFeedDefinition>();
            ProductDefinition.Packages = new List<MediaPackageDefinition>();
            for (int index = 0; index < _sources.Count; index++)
            {
                // Cancellation is checked only between sources; a source that has started runs its
                // Export to the end.
                exportInfo.CancellationToken.ThrowIfCancellationRequested();
                foreach (var exported in await _sources[index].Export(exportInfo))
                {
                    // A duplicate from a later source is dropped without notice, so each package
                    // is reported once per Export.
                    if (!_exportedPackages.ContainsKey(exported.Key))
                    {
                        _exportedPackages.Add(exported.Key, exported.Value);
                        if (!string.IsNullOrEmpty(exported.Value))
                        {
                            NotifyPackageExported(exported.Key, exported.Value, exportInfo);
                        }
                    }
                }

                // Each source's package definitions are appended as they are and are not
                // deduplicated across sources.
                ProductDefinition.Packages.AddRange(_sources[index].GetPackages());
                // 0.9 is a double, so the division is not integer division. With 3 sources, after
                // the second one the percentage is 0.9 * 2 / 3 = 0.6. The last 0.1 is left for the
                // steps after the loop.
                productProgressReporter?.Report(new ExportProgress { Percentage = 0.9 * (index + 1) / _sources.Count, Text = text });
            }

            // If the sources resolved a different version or architecture for the main package,
            // the definition takes the exported one. If no package has that name, the
            // constructor's values stay.
            var mainPackage = ProductDefinition.Packages.FirstOrDefault(package => package.PackageName == ProductDefinition.PackageName);
            if (mainPackage != null)
            {
                ProductDefinition.PackageVersion = mainPackage.Version;
                ProductDefinition.Architecture = mainPackage.Architecture;
            }

            // The hook runs after all sources have exported and before the feeds are built, and it
            // receives the full map.
            await OnExported(exportInfo, _exportedPackages);
            await AddFeedsFromExportedSources(exportInfo);
            productProgressReporter?.Report(new ExportProgress { Percentage = 1, Text = text });
            return ProductDefinition;
        }

        /// <summary>
        /// EULA packages go to OnEulaExported and all other packages to OnPackageExported. Both
        /// receive this product as the last argument.
        /// </summary>
        protected virtual void NotifyPackageExported(PackageMetadata packageMetadata, string exportPath, DeploymentExportInformation exportInfo)
        {
            if (packageMetadata.Plugin == NIPkgPlugin.Eula)
            {
                exportInfo.OnEulaExported(packageMetadata, exportPath, this);
            }
            else
            {
                exportInfo.OnPackageExported(packageMetadata, exportPath, this);
            }
        }

        /// <summary>
        /// The default does nothing; a derived product can override it to act on the exported
        /// packages.
        /// </summary>
        protected virtual Task OnExported(DeploymentExportInformation exportInfo, Dictionary<PackageMetadata, string> exportedPackages)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds to the product a feed under feeds/ for the packages it exported into the pool, and the feeds of its
        /// sources that provide feed definitions.
        /// </summary>
        protected virtual async Task AddFeedsFromExportedSources(DeploymentExportInformation exportInfo)
        {
            // The separator is appended so that a sibling folder is not taken for the pool. For
            // example, with a pool of C:\out\pool the prefix is "C:\out\pool\", so
            // "C:\out\pool2\a.nipkg" does not match. The comparison ignores case.
            string pool = Path.GetFullPath(exportInfo.PoolDir) + Path.DirectorySeparatorChar;
            var poolPackages = _exportedPackages.Values
                .Where(path => !string.IsNullOrEmpty(path) && Path.GetFullPath(path).StartsWith(pool, StringComparison.OrdinalIgnoreCase))
                .Distinct().ToList();
            // No feed is created when nothing was written into the pool, for example when every
            // source only names feeds.
            if (poolPackages.Any())
            {
                exportInfo.ReportOverallProgress(LocalizedStrings.DeploymentProgress_CreatingFeed);
                // The feed is named after the main package's name, made unique by exportInfo.
                string feedName = exportInfo.GenerateUniqueFeedName(ProductDefinition.PackageName);
                string feedPath = Path.Combine(exportInfo.FeedsDir, feedName);
                // The feed must exist before packages are added to it. Each blocking wait runs on
                // the thread pool so that the caller's thread is not held.
                using (var createFeedRequest = exportInfo.PackageManager.CreateFeed(feedPath, NIPkgTransactionFlag.NI_PACKAGE_TRANSACTION_NORMAL, null))
                {
                    await Task.Run(() => createFeedRequest.WaitUntilRequestCompletes());
                }

                exportInfo.ReportOverallProgress(LocalizedStrings.DeploymentProgress_AddingPackagesToFeed);
                using (var addPackagesRequest = exportInfo.PackageManager.AddPackagesToFeed(feedPath, poolPackages, NIPkgTransactionFlag.NI_PACKAGE_TRANSACTION_NORMAL, null))
                {
                    await Task.Run(() => addPackagesRequest.WaitUntilRequestCompletes());
                }

                // The feed's path is stored relative to the output directory, in the form the
                // suite file expects.
                ProductDefinition.Feeds.Add(new MediaFeedDefinition
                {
                    Name = feedName,
                    Path = Helpers.ToSuiteFileFeedRelativeFormat(feedPath, exportInfo.OutputDir),
                    Type = string.Empty
                });
            }

            // Feeds named by the sources are appended after the pool feed, in source order.
            foreach (var feedProvider in _sources.OfType<IFeedDefinitionProvider>())
            {
                ProductDefinition.Feeds.AddRange(feedProvider.GetFeedDefinitions());
            }
        }

        internal StoreApiConfiguration FindStoreApiConfiguration()
        {
#pragma warning disable CS0612
            return _sources.Select(source => source.StoreApiConfiguration).FirstOrDefault(configuration => configuration != null);
#pragma warning restore CS0612
        }
    }
}
