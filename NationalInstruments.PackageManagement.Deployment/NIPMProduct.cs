/*
 * Exports the package manager's own product in one of two ways. First it registers the deployment
 * feed under a temporary name and exports the main package from that feed, while recording which
 * packages get exported. If that attempt throws, the catch swallows the error and control falls
 * through to a second export. That second export replaces the sources with one dependency source
 * per name in DeploymentPackages. The _isDeployingFeed flag tells the overridden hooks which of
 * the two modes is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Loggers;
using NationalInstruments.PackageManagement.Tools;

namespace NationalInstruments.PackageManagement.Deployment
{
    internal class NIPMProduct : DeployableProduct
    {
        /// <summary>
        /// True only while the feed-based export is running; NotifyPackageExported, OnExported and
        /// AddFeedsFromExportedSources all check it.
        /// </summary>
        bool _isDeployingFeed;
        /// <summary>
        /// Names of the packages exported during feed mode. Nothing in this class clears it.
        /// </summary>
        readonly IList<string> _deployedPackages = new List<string>();

        static readonly PackageId _mainPackage = new PackageId("ni-package-manager");

        /// <summary>
        /// The GUID suffix gives each instance its own feed name, so adding and later removing it
        /// does not clash with another configured feed.
        /// </summary>
        public string DeploymentFeedName { get; } = string.Format("ni-package-manager-packages-{0}",
                                                                  Guid.NewGuid());

        public NIPMProduct(string deploymentFeedPath, IEnumerable<string> deploymentPackages)
            : base(LocalizedStrings.PackageManager_Packages_ProductName, "", "", _mainPackage, Enumerable.Empty<DeploymentSource>())
        {
            DeploymentFeedPath = deploymentFeedPath;
            DeploymentPackages = deploymentPackages;
        }

        public string DeploymentFeedPath { get; }

        public IEnumerable<string> DeploymentPackages { get; }

        public override async Task<MediaProductDefinition> Export(DeploymentExportInformation exportInfo, IProgress<ExportProgress> productProgressReporter)
        {
            using (var poolDir = new TemporaryCleanDirectory(exportInfo.PoolDir))
            {
                AddSource(new FeedPackageSource(_mainPackage, this.DeploymentFeedPath));
                var feeds = new[]
                {
                    new FeedConfiguration(DeploymentFeedName,
                                          DeploymentFeedPath)
                };
                var feedNames = new[] { DeploymentFeedName };
                // Set only after AddFeedConfigurationsAsync succeeds, so the finally block removes
                // the feed only if it was actually added.
                bool shouldDispose = false;
                try
                {
                    await PackageManagerHelper.AddFeedConfigurationsAsync(feeds, exportInfo.PackageManager);
                    shouldDispose = true;
                    await PackageManagerHelper.UpdateFeedAsync(exportInfo.PackageManager, feedNames);
                    _isDeployingFeed = true;
                    return await base.Export(exportInfo, productProgressReporter);
                }
                catch
                {
                    _isDeployingFeed = false;
                    // Keeps the partial output of the failed feed attempt out of the pool
                    // directory. Because the exception is not rethrown, execution goes on to the
                    // second export below.
                    poolDir.MergeOnDispose = false;
                }
                finally
                {
                    if (shouldDispose)
                    {
                        try
                        {
                            // Errors while removing or refreshing the temporary feed are
                            // swallowed, so cleanup cannot replace the export's result or its
                            // failure.
                            await PackageManagerHelper.RemoveFeedConfigurationsAsync(feedNames, exportInfo.PackageManager);
                            await PackageManagerHelper.UpdateFeedAsync(exportInfo.PackageManager);
                        }
                        catch { }
                    }
                }
            }
            // Drops the feed source added above so that only the dependency sources take part in
            // the second export.
            _sources.Clear();
            foreach (var packageName in this.DeploymentPackages)
            {
                this.AddSource(new AvailablePackageDependenciesSource(
                    new PackageId(packageName),
                    exportInfo.Options.PackageManagerPackagesOutputType));
            }
            return await base.Export(exportInfo, productProgressReporter);
        }

        protected override void NotifyPackageExported(PackageMetadata packageMetadata, string exportPath, DeploymentExportInformation exportInfo)
        {
            if (_isDeployingFeed)
            {
                this._deployedPackages.Add(packageMetadata.PackageName);
            }
            base.NotifyPackageExported(packageMetadata, exportPath, exportInfo);
        }

        protected override Task OnExported(DeploymentExportInformation exportInfo, Dictionary<PackageMetadata, string> exportedPackages)
        {
            if (_isDeployingFeed)
            {
                // Requires every name in DeploymentPackages to have been exported from the feed.
                // An empty DeploymentPackages always passes.
                if (!this.DeploymentPackages.All(this._deployedPackages.Contains))
                {
                    throw new DeploymentProductSourceExportFailedException(ProductDefinition, this._sources[0], exportInfo.PackageManager);
                }
            }
            return base.OnExported(exportInfo, exportedPackages);
        }

        protected override Task AddFeedsFromExportedSources(DeploymentExportInformation exportInfo)
        {
            if (_isDeployingFeed)
            {
                // In feed mode, no feeds from the exported sources are added.
                return Task.CompletedTask;
            }
            return base.AddFeedsFromExportedSources(exportInfo);
        }
    }
}
