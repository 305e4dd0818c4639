using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Store;
using NationalInstruments.PackageManagement.Tools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Base class for all deployment sources which generate a package.
    /// </summary>
    public abstract class SelfContainedSource : DeploymentSource
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        protected SelfContainedSource() : base()
        {
            // Starts empty. A derived class must add strategies before any export, or the export
            // methods throw InvalidOperationException.
            PackageLocatorStrategies = new List<IPackageLocatorStrategy>();
        }

        /// <summary>
        /// StoreApiConfiguration. Deprecated.
        /// </summary>
        [Obsolete]
        override internal StoreApiConfiguration StoreApiConfiguration { get; set; }

        /// <summary>
        /// List of strategies to locate a package.
        /// </summary>
        protected List<IPackageLocatorStrategy> PackageLocatorStrategies { get; set; }

        /// <summary>
        /// Self Contained Source
        /// </summary>
        public override SourceOutputType OutputType { get { return SourceOutputType.SelfContained; } }

        /// <summary>
        /// Export packages to the Pool.
        /// </summary>
        /// <param name="packages">Packages.</param>
        /// <param name="exportedPackages">Exported Packages.</param>
        /// <param name="exportedPackagesLock">Exported Packages Lock.</param>
        /// <param name="exportInfo">Export parameters package.</param>
        protected async Task ExportPackagesToPool(IEnumerable<PackageMetadata> packages, Dictionary<PackageMetadata, string> exportedPackages, object exportedPackagesLock, DeploymentExportInformation exportInfo)
        {
            // Packages are exported concurrently and share exportedPackages, so every write goes
            // through exportedPackagesLock.
            var downloadDependenciesTask = Task.WhenAll(
                packages.Select(dependency => ExportPackageToPool(dependency, exportedPackages, exportedPackagesLock, exportInfo)));
            try
            {
                await downloadDependenciesTask;
            }
            catch
            {
                //Unwrapping the AggregateException
                if (downloadDependenciesTask.Exception != null)
                {
                    // Awaiting WhenAll rethrows only the first failure, so rethrowing the task's
                    // Exception surfaces the AggregateException holding every package's failure.
                    // Exception is null when the task was only canceled, and then the original
                    // exception is rethrown.
                    throw downloadDependenciesTask.Exception;
                }
                throw;
            }
        }

        /// <summary>
        /// Export one package to the Pool.
        /// </summary>
        /// <param name="packageMetadata">Package.</param>
        /// <param name="exportedPackages">Exported Packages.</param>
        /// <param name="exportedPackagesLock">Exported Packages Lock.</param>
        /// <param name="exportInfo">Export information.</param>
        protected async Task ExportPackageToPool(PackageMetadata packageMetadata, Dictionary<PackageMetadata, string> exportedPackages, object exportedPackagesLock, DeploymentExportInformation exportInfo)
        {
            if (PackageLocatorStrategies == null || PackageLocatorStrategies.Count < 1)
            {
                throw new InvalidOperationException(exportInfo.PackageManager.GetErrorDescription(NIPkgResult.NI_PACKAGE_EC_PACKAGE_LOCATOR_NOT_SPECIFIED, System.Globalization.CultureInfo.CurrentUICulture));
            }

            bool packageExported = false;

            // Make sure all fetch strategies are ready
            await Task.WhenAll(
                PackageLocatorStrategies.Select(strategy => strategy.OnGetPackagesStarted(exportInfo)));

            // Collect exceptions from strategies
            var strategiesExceptions = new List<NIPkgException>();

            try
            {
                // Strategies are tried in list order, and the first success stops the loop. Start
                // and end hooks run around every package, and since packages are exported
                // concurrently, the hooks of different packages can overlap.
                foreach (var packageLocatorStrategy in PackageLocatorStrategies)
                {
                    // Cancellation is checked outside the inner try, so it propagates instead of
                    // being recorded as a strategy failure. The finally still runs the end hooks.
                    exportInfo.CancellationToken.ThrowIfCancellationRequested();
                    // GetPackage is called outside the inner try, so a strategy must report
                    // failure through the returned task. A synchronous throw would skip the
                    // remaining strategies.
                    var getPackageTask = packageLocatorStrategy.GetPackage(packageMetadata, exportInfo.PoolDir, exportInfo);
                    try
                    {
                        var outputPath = await getPackageTask;

                        //Dependency exists if we could get the package, checking if already exists in the exported packages to avoid duplicates
                        if (!string.IsNullOrEmpty(outputPath))
                        {
                            AddExportedPackageFilename(packageMetadata, exportedPackages, exportedPackagesLock, outputPath);
                        }
                        // The package counts as exported even when the strategy returned an empty
                        // path; that path is simply not recorded.
                        packageExported = true;

                        //The package has already been exported, we don't need to try other strategies.
                        break;
                    }
                    catch (Exception ex)
                    {
                        CustomDebug.WriteLine(string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} couldn't get the package {1} ({2}) from cache, with error: {3}",
                            packageLocatorStrategy.GetType().Name,
                            packageMetadata.PackageName,
                            packageMetadata.Version,
                            ex.Message));

                        // Failures that are not NIPkgException are wrapped with
                        // NO_FETCH_STRATEGY_FOUND and the original message, so the final exception
                        // can list every strategy's error.
                        strategiesExceptions.Add(ex as NIPkgException ?? new NIPkgException(NIPkgResult.NI_PACKAGE_EC_NO_FETCH_STRATEGY_FOUND,
                                exportInfo.PackageManager,
                                new List<string>() { ex.Message },
                                null));
                    }
                }
            }
            finally
            {
                //Dispose all fetch strategies
                await Task.WhenAll(PackageLocatorStrategies.Select(strategy => strategy.OnGetPackagesEnded(exportInfo)));
            }

            //Throw exception if at least one dependency was not resolved
            if (!packageExported)
            {
                // Only reached when every strategy failed, and the list then holds one entry per
                // strategy.
                throw new DeploymentCouldNotLocatePackageException(packageMetadata, exportInfo.PackageManager, strategiesExceptions);
            }
        }

        /// <summary>
        /// Returns all feed definitions that contain;
        /// at least one of the packages provided as a parameter or;
        /// a package that the packages depend on, and so on.
        /// </summary>
        /// <param name="packages">Dependent packages.</param>
        /// <param name="exportInfo">Export information.</param>
        /// <returns>List of media feed definitions that, combined, have all packages referenced by the packages parameter.</returns>
        protected async Task<List<MediaFeedDefinition>> GetPackagesFeeds(IEnumerable<PackageMetadata> packages, DeploymentExportInformation exportInfo)
        {
            // Keyed by feed Path, so a feed shared by several packages appears once in the result.
            var feeds = new Dictionary<string, MediaFeedDefinition>();
            object feedsLock = new object();
            var getDependenciesFeedsTask = Task.WhenAll(
                packages.Select(dependency => GetPackageFeed(dependency, feeds, feedsLock, exportInfo)));
            try
            {
                await getDependenciesFeedsTask;
            }
            catch
            {
                //Unwrapping the AggregateException
                if (getDependenciesFeedsTask.Exception != null)
                {
                    throw getDependenciesFeedsTask.Exception;
                }
                throw;
            }
            return feeds.Values.ToList();
        }

        /// <summary>
        /// Get the feed with a package.
        /// </summary>
        /// <param name="packageMetadata">Package.</param>
        /// <param name="feeds">Existing feeds.</param>
        /// <param name="feedsLock">Feeds lock for shared use.</param>
        /// <param name="exportInfo">Export information.</param>
        async protected Task GetPackageFeed(PackageMetadata packageMetadata, Dictionary<string, MediaFeedDefinition> feeds, object feedsLock, DeploymentExportInformation exportInfo)
        {
            if (PackageLocatorStrategies == null || PackageLocatorStrategies.Count < 1)
            {
                throw new InvalidOperationException(exportInfo.PackageManager.GetErrorDescription(NIPkgResult.NI_PACKAGE_EC_PACKAGE_LOCATOR_NOT_SPECIFIED, System.Globalization.CultureInfo.CurrentUICulture));
            }
            bool packageFound = false;

            // Make sure all fetch strategies are ready
            await Task.WhenAll(
                PackageLocatorStrategies.Select(strategy => strategy.OnGetPackagesStarted(exportInfo)));

            // Collect exceptions from strategies
            var strategiesExceptions = new List<Exception>();

            try
            {
                foreach (var packageLocatorStrategy in PackageLocatorStrategies)
                {
                    exportInfo.CancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // A strategy returning an empty list leaves packageFound false without
                        // recording an exception, and the next strategy is tried.
                        var properFeeds = await packageLocatorStrategy.GetFeeds(packageMetadata, exportInfo);

                        lock (feedsLock)
                        {
                            // A feed already collected contains the package
                            if (properFeeds.Any(feed => feeds.ContainsKey(feed.Path)))
                            {
                                packageFound = true;
                                // break inside the lock still releases it, since lock expands to
                                // try/finally.
                                break;
                            }

                            // Otherwise take the first feed that contains the package
                            if (properFeeds.Any())
                            {
                                packageFound = true;
                                var firstFeed = properFeeds.First();
                                // Only the first feed is kept. The lock makes the ContainsKey
                                // check and this Add atomic across concurrent packages, so Add
                                // never meets a duplicate key.
                                feeds.Add(firstFeed.Path, firstFeed);
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CustomDebug.WriteLine(string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} couldn't get the package {1} ({2}), with error: {3}",
                            packageLocatorStrategy.GetType().Name,
                            packageMetadata.PackageName,
                            packageMetadata.Version,
                            ex.Message));
                        strategiesExceptions.Add(ex);
                    }
                }
            }
            finally
            {
                //Dispose all fetch strategies
                await Task.WhenAll(PackageLocatorStrategies.Select(strategy => strategy.OnGetPackagesEnded(exportInfo)));
            }

            //Throw exception if at least one dependency was not resolved
            if (!packageFound)
            {
                // Only strategies that threw appear in the list; empty feed lists leave no entry.
                throw new DeploymentCouldNotLocatePackageException(packageMetadata, exportInfo.PackageManager, strategiesExceptions);
            }
        }

        /// <summary>
        /// Generate the Feed.
        /// </summary>
        /// <param name="packages">Packages.</param>
        /// <param name="exportInfo">Export information.</param>
        /// <returns>Media feed definition.</returns>
        protected async Task<MediaFeedDefinition> GenerateAbsolutePartialFeed(IEnumerable<PackageMetadata> packages, DeploymentExportInformation exportInfo)
        {
            var mainPackage = GetMainPackage();
            // Initialization starts before the empty feed is created so the two overlap, and it is
            // awaited before any package is added.
            var transactionFeedsInitializeTask = exportInfo.TransactionFeeds.Initialize();
            var feedToExport = await GenerateEmptyFeed(mainPackage.PackageName, exportInfo);
            // One permit, so registrations and additions to feedToExport run one at a time across
            // all packages.
            var feedToExportMutex = new SemaphoreSlim(1);
            await transactionFeedsInitializeTask;
            var addPackagesToAbsoluteFeedTask = Task.WhenAll(
                packages.Select(packageMetadata => FindPackageAndAddToAbsoluteFeed(packageMetadata, feedToExport, feedToExportMutex, exportInfo)));
            try
            {
                await addPackagesToAbsoluteFeedTask;
            }
            catch
            {
                //Unwrapping the AggregateException
                if (addPackagesToAbsoluteFeedTask.Exception != null)
                {
                    throw addPackagesToAbsoluteFeedTask.Exception;
                }
                throw;
            }
            finally
            {
                // Terminate runs whether adding packages succeeded or failed.
                await exportInfo.TransactionFeeds.Terminate();
            }
            // The relative form is applied only after every addition, since
            // AddPackagesAbsoluteReferenceToFeed is given feedToExport.Path and runs before this.
            feedToExport.Path = Helpers.ToSuiteFileFeedRelativeFormat(feedToExport.Path, exportInfo.OutputDir);
            return feedToExport;
        }

        /// <summary>
        /// Generates an empty feed.
        /// </summary>
        /// <param name="feedName">Feed name.</param>
        /// <param name="exportInfo">Export information.</param>
        /// <returns>Media feed definition.</returns>
        protected async Task<MediaFeedDefinition> GenerateEmptyFeed(string feedName, DeploymentExportInformation exportInfo)
        {
            // The directory uses feedName as given while Name is made unique, so two calls with
            // the same feedName share one directory.
            var feedPath = Path.Combine(exportInfo.FeedsDir, feedName);
            if (!Directory.Exists(feedPath))
            {
                Directory.CreateDirectory(feedPath);
            }
            try
            {
                using (var createFeedClientLibraryRequest = exportInfo.PackageManager.CreateFeed(feedPath, NIPkgTransactionFlag.NI_PACKAGE_TRANSACTION_NORMAL, null))
                {
                    await Task.Run(() =>
                    {
                        createFeedClientLibraryRequest.WaitUntilRequestCompletes();
                    });
                }
            }
            catch (Exception ex)
            {
                // The caller gets an AggregateException pairing the feed-creation error, which
                // carries the name and path, with the original exception.
                throw new AggregateException(new NIPkgException(NIPkgResult.NI_PACKAGE_EC_ERROR_CREATING_FEED, exportInfo.PackageManager, new string[] { feedName, feedPath }, null), ex);
            }

            return new MediaFeedDefinition()
            {
                Name = exportInfo.GenerateUniqueFeedName(feedName),
                Path = feedPath,
                Type = String.Empty
            };
        }

        /// <summary>
        /// Finds the package and adds to absolute feed.
        /// </summary>
        /// <param name="packageMetadata">Package.</param>
        /// <param name="feedToExport">Feed to export.</param>
        /// <param name="feedToExportMutex">Feed to export mutex for shared use.</param>
        /// <param name="exportInfo">Export information.</param>
        protected async Task FindPackageAndAddToAbsoluteFeed(PackageMetadata packageMetadata, MediaFeedDefinition feedToExport, SemaphoreSlim feedToExportMutex, DeploymentExportInformation exportInfo)
        {
            if (PackageLocatorStrategies == null || PackageLocatorStrategies.Count < 1)
            {
                throw new InvalidOperationException(exportInfo.PackageManager.GetErrorDescription(NIPkgResult.NI_PACKAGE_EC_PACKAGE_LOCATOR_NOT_SPECIFIED, System.Globalization.CultureInfo.CurrentUICulture));
            }

            bool packageFound = false;

            //make sure all fetch strategies are ready
            await Task.WhenAll(PackageLocatorStrategies.Select(strategy => strategy.OnGetPackagesStarted(exportInfo)));

            // Collect exceptions from strategies
            List<Exception> strategiesExceptions = new List<Exception>();

            try
            {
                foreach (var packageLocatorStrategy in PackageLocatorStrategies)
                {
                    exportInfo.CancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var feeds = await packageLocatorStrategy.GetFeeds(packageMetadata, exportInfo);
                        foreach (var feed in feeds)
                        {
                            // A false result means this feed could not be used, so the next feed
                            // and then the next strategy are tried. That failure is not recorded
                            // in strategiesExceptions.
                            if (await AddPackageToAbsoluteFeed(packageMetadata, feed, feedToExport, feedToExportMutex, exportInfo))
                            {
                                packageFound = true;
                                break;
                            }
                        }
                        // This second break leaves the strategy loop once a feed has accepted the
                        // package.
                        if (packageFound)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        CustomDebug.WriteLine(string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} couldn't get the package {1} ({2}), with error: {3}",
                            packageLocatorStrategy.GetType().Name,
                            packageMetadata.PackageName,
                            packageMetadata.Version,
                            ex.Message));
                        strategiesExceptions.Add(ex);
                    }
                }
            }
            finally
            {
                await Task.WhenAll(PackageLocatorStrategies.Select(strategy => strategy.OnGetPackagesEnded(exportInfo)));
            }

            if (!packageFound)
                throw new DeploymentCouldNotLocatePackageException(packageMetadata, exportInfo.PackageManager, strategiesExceptions);
        }

        /// <summary>
        /// Adds a package from an existing feed to another feed pointing to this package.
        /// </summary>
        /// <param name="packageMetadata">Package metadata.</param>
        /// <param name="fromFeed">Original feed.</param>
        /// <param name="toFeed">Destination feed.</param>
        /// <param name="feedToExportMutex">Destination feed mutex for shared use.</param>
        /// <param name="exportInfo">Export information.</param>
        /// <returns>True if the package was added to the feed.</returns>
        protected async Task<bool> AddPackageToAbsoluteFeed(PackageMetadata packageMetadata,
        MediaFeedDefinition fromFeed, MediaFeedDefinition toFeed, SemaphoreSlim feedToExportMutex, DeploymentExportInformation exportInfo)
        {
            // Acquired before the try so the finally only releases a permit that was actually
            // taken.
            await feedToExportMutex.WaitAsync().ConfigureAwait(false);
            try
            {
                // Registration and the feed update both run under the permit, so no two packages
                // touch the transaction feeds or the destination feed at once.
                var uri = await exportInfo.TransactionFeeds.RegisterFeedIfNeeded(fromFeed.Path, fromFeed.Name);
                var referenceToPackageToAdd = new PackageFeedReference(new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture), uri);
                using (var updateFeedClientLibraryRequest = exportInfo.PackageManager.AddPackagesAbsoluteReferenceToFeed(toFeed.Path, new[] { referenceToPackageToAdd }, NIPkgTransactionFlag.NI_PACKAGE_TRANSACTION_NORMAL, null))
                {
                    await Task.Run(() =>
                    {
                        updateFeedClientLibraryRequest.WaitUntilRequestCompletes();
                    });
                }
                return true;
            }
            catch
            {
                // Any failure, including a failed registration, is swallowed and reported only as
                // false.
                return false;
            }
            finally
            {
                feedToExportMutex.Release();
            }
        }

        /// <summary>
        /// Adds an exported package filename to the exported packages dictionary.
        /// </summary>
        /// <param name="packageMetadata">Package.</param>
        /// <param name="exportedPackages">Exported packages.</param>
        /// <param name="exportedPackagesLock">Exported packages lock.</param>
        /// <param name="outputPath">Outputpath.</param>
        protected static void AddExportedPackageFilename(PackageMetadata packageMetadata, Dictionary<PackageMetadata, string> exportedPackages, object exportedPackagesLock, string outputPath)
        {
            lock (exportedPackagesLock)
            {
                // If the key is already present, the first recorded path is kept and later ones
                // are ignored.
                if (!exportedPackages.ContainsKey(packageMetadata))
                {
                    exportedPackages.Add(packageMetadata, outputPath);
                }
            }
        }
    }
}
