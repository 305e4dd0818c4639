using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Store;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// This strategy will attempt to find packages from the Store.
    /// It *is* expected that you first configure it, like so:
    /// <code>
    ///     var strategy = new PackageFromStoreStrategy()
    ///     {
    ///         StoreRequestExecutor = StoreConstants.StoreExecutor
    ///      };
    /// </code>
    /// Otherwise the strategy will not know how to connect to the Store
    /// </summary>
    public class PackageFromStoreStrategy : IPackageLocatorStrategy, IDisposable
    {
        /// <summary>
        /// Constructor for PackageFromStoreStrategy
        /// </summary>
        public PackageFromStoreStrategy()
        {
        }

        /// <summary>
        /// Destructor for PackageFromStoreStrategy
        /// </summary>
        ~PackageFromStoreStrategy()
        {
            // Only the disposed flag is touched during finalization, because the class holds
            // nothing else to release.
            Dispose(false);
        }

        /// <summary>
        /// Instance that implements the IStoreRequestExecutor interface to execute Store requests
        /// </summary>
        [Obsolete]
        public IStoreRequestExecutor StoreRequestExecutor { get; set; }

        /// <summary>
        /// Executes before PackageFromStoreStrategy begins OnGetPackageStarted actions.
        /// </summary>
        /// <param name="exportInfo">The exportInfo for the current package.</param>
        /// <returns></returns>
        public Task OnGetPackagesStarted(DeploymentExportInformation exportInfo)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Executes before PackageFromStoreStrategy after OnGetPackageStarted actions.
        /// </summary>
        /// <param name="exportInfo">The exportInfo for the current package.</param>
        /// <returns></returns>
        public Task OnGetPackagesEnded(DeploymentExportInformation exportInfo)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets a package from the Store using packageMetadata and places it in the specified location.
        /// </summary>
        /// <param name="packageMetadata">The metadata that was originally provided to a DeploymentSource.</param>
        /// <param name="outputPath">The path to output the downloaded package.</param>
        /// <param name="exportInfo">The exportInfo for the current package.</param>
        /// <returns></returns>
        public async Task<string> GetPackage(PackageMetadata packageMetadata, string outputPath, DeploymentExportInformation exportInfo)
        {
            string exportedPackagePath;

            try
            {
                // This guard is inside the try, so callers only ever see
                // StoreApiNotConfiguredException as the inner exception of a
                // PackageFromStoreApiException.
                if (exportInfo.SkipStoreSearch || exportInfo.StoreApi == null || !exportInfo.IsNIConnectivityEnabled)
                {
                    throw new StoreApiNotConfiguredException(exportInfo.PackageManager);
                }

                var storeParameters = new StoreParameters() { PackageName = packageMetadata.PackageName };
                // The search is by package name only; version matching happens on the results
                // below.
                var storePackageSearchResponse = await exportInfo.StoreApi.SearchPackageAsync(storeParameters);
                if (storePackageSearchResponse.TotalItems > 0)
                {
                    // Results are checked in order, and the first one listing the exact version is
                    // used.
                    foreach (var item in storePackageSearchResponse.Results)
                    {
                        // Only the version is compared. Architecture from packageMetadata plays no
                        // part in choosing a result.
                        if (item.MatchedPackages.Any(p => p.Version == packageMetadata.Version))
                        {
                            if (item.Feeds.Count == 0)
                            {
                                // This is break, not continue: a matching result with no feeds
                                // ends the search and falls through to the not-found exception,
                                // even if a later result has feeds.
                                break;
                            }
                            // Deferred query; it is enumerated when DownloadPackage hands the
                            // feeds to the package manager.
                            var tempFeeds = item.Feeds.Select(feed => feed.Path);
                            exportedPackagePath = await DownloadPackage(packageMetadata, outputPath, exportInfo.PackageManager, tempFeeds);

                            // The cache copy runs after a successful download. If it throws, the
                            // file stays at outputPath but the caller gets the wrapped exception,
                            // not the path.
                            DownloadCacheHelpers.CopyPackageToDownloadCache(exportedPackagePath, exportInfo);

                            return exportedPackagePath;
                        }
                    }
                }

                throw new DeploymentFilenameNotFoundForPackageException(packageMetadata, exportInfo.PackageManager);
            }
            catch (Exception e)
            {
                // Every failure is wrapped here, including the not-found exceptions thrown inside
                // this try and any cancellation exception.
                throw new PackageFromStoreApiException(exportInfo.PackageManager, e);
            }
        }

        /// <summary>
        /// Gets the Store feeds that provide the package described by packageMetadata.
        /// </summary>
        /// <param name="packageMetadata">The metadata of the package to look for.</param>
        /// <param name="feedLocatorInfo">The information used to locate feeds.</param>
        /// <returns>The feeds that provide the package.</returns>
        public async Task<List<MediaFeedDefinition>> GetFeeds(PackageMetadata packageMetadata, IFeedLocatorInformation feedLocatorInfo)
        {
            // Architecture is carried into the PackageId, but the overload below matches on name
            // and version only.
            var packageId = new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture);

            return await GetFeeds(packageId, feedLocatorInfo);
        }

        /// <summary>
        /// Gets the Store feeds that provide the package identified by packageId.
        /// </summary>
        /// <param name="packageId">The package to look for.</param>
        /// <param name="feedLocatorInfo">The information used to locate feeds.</param>
        /// <returns>The feeds that provide the package.</returns>
        public async Task<List<MediaFeedDefinition>> GetFeeds(PackageId packageId, IFeedLocatorInformation feedLocatorInfo)
        {
            try
            {
                if (feedLocatorInfo.SkipStoreSearch || feedLocatorInfo.StoreApi == null || !feedLocatorInfo.IsNIConnectivityEnabled)
                {
                    throw new StoreApiNotConfiguredException(feedLocatorInfo.PackageManager);
                }

                var storeParameters = new StoreParameters() { PackageName = packageId.PackageName };
                var storePackageSearchResponse = await feedLocatorInfo.StoreApi.SearchPackageAsync(storeParameters);
                if (storePackageSearchResponse.TotalItems > 0)
                {
                    foreach (var item in storePackageSearchResponse.Results)
                    {
                        if (item.MatchedPackages.Any(p => p.Version == packageId.Version))
                        {
                            if (item.Feeds.Count == 0)
                            {
                                break;
                            }

                            // Each feed gets its name from feedLocatorInfo.GenerateUniqueFeedName,
                            // so names come from the locator rather than the Store.
                            return item.Feeds
                                .Select(feed => new MediaFeedDefinition
                                {
                                    Name = feedLocatorInfo.GenerateUniqueFeedName(feed.PackageName),
                                    Path = feed.Path,
                                    Type = feed.FeedType
                                })
                                .ToList();
                        }
                    }
                }

                throw new DeploymentFilenameNotFoundForPackageException(packageId, feedLocatorInfo.PackageManager);
            }
            catch (Exception e)
            {
                throw new PackageFromStoreApiException(feedLocatorInfo.PackageManager, e);
            }
        }

        /// <summary>
        /// Downloads into outputPath from the given feeds. Returns the first downloaded filename,
        /// or throws the not-found exception if none was reported.
        /// </summary>
        private static async Task<string> DownloadPackage(PackageMetadata packageMetadata, string outputPath, PackageManager packageManager, IEnumerable<string> tempFeeds)
        {
            var packageId = new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture);
            // This stays empty unless the request reports a file, which makes the check after the
            // using block throw.
            string fileName = string.Empty;
            using (var downloadPackageClientLibraryRequest = packageManager
                .DownloadPackage(new[] {packageId.PackageString }, tempFeeds, outputPath, false, NIPkgTransactionFlag.None))
            {
                // The blocking wait for the request runs on a thread-pool thread, so the caller's
                // thread is not held while the download runs.
                await Task.Run(() =>
                {
                    downloadPackageClientLibraryRequest.WaitUntilRequestCompletes();

                    var downloadedFilenames = downloadPackageClientLibraryRequest.GetDownloadedFilenames().ToArray();
                    if (downloadedFilenames.Any())
                    {
                        // Only the first filename is kept. Any other files the request reports are
                        // ignored.
                        fileName = downloadedFilenames.First();
                    }
                });
            }

            if (string.IsNullOrEmpty(fileName))
            {
                throw new DeploymentFilenameNotFoundForPackageException(packageMetadata, packageManager);
            }

            return fileName;
        }

        /// <summary>
        /// disposes resources used by the Package Locator Interface
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed;

        /// <inheritdoc cref="IDisposable" />
        protected void Dispose(bool disposing)
        {
            // Repeat calls are no-ops. The flag is the only state this class tears down.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }
    }
}
