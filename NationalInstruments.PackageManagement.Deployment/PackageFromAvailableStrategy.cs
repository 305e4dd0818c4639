using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Strategy to locate the package with the given version from either a downloaded cache or by downloading
    /// and then to export its location for use in a deployment.
    /// </summary>
    public class PackageFromAvailableStrategy : IPackageLocatorStrategy
    {
        /// <summary>
        /// A no-op unless you want to execute something right before getting the packages for a set of products.
        /// </summary>
        /// <param name="exportInfo">The export settings for this deployment.</param>
        /// <returns>A task for this operation.</returns>
        public Task OnGetPackagesStarted(DeploymentExportInformation exportInfo)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// A no-op unless you want to execute something right after getting the packages for a set of products.
        /// </summary>
        /// <param name="exportInfo">The export settings for this deployment.</param>
        /// <returns>A task for this operation.</returns>
        public Task OnGetPackagesEnded(DeploymentExportInformation exportInfo)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the requested package from the available feeds.
        /// </summary>
        /// <param name="packageMetadata">Metadata containing the package's information.</param>
        /// <param name="outputPath">Path where the package ideally will be.</param>
        /// <param name="exportInfo">Export information for the whole deployment so that it could be returned if the
        /// package is not found in a downloaded cache.</param>
        /// <returns>Path indicating where the package is.</returns>
        public async Task<string> GetPackage(
            PackageMetadata packageMetadata,
            string outputPath,
            DeploymentExportInformation exportInfo)
        {
            // Starts empty so that a request that reports no filenames is caught by the
            // IsNullOrEmpty check below. The lambda assigns this captured local.
            string foundPackageFileName = string.Empty;
            try
            {
                var packageId = new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture);
                using (var downloadPackageRequest = exportInfo.PackageManager.DownloadPackage(new[] { packageId.PackageString }, outputPath))
                {
                    // WaitUntilRequestCompletes blocks, so it runs on a thread-pool thread and the
                    // caller awaits instead of blocking.
                    await Task.Run(() =>
                    {
                        downloadPackageRequest.WaitUntilRequestCompletes();
                        var foundPackageFileNames = downloadPackageRequest.GetDownloadedFilenames();
                        if (foundPackageFileNames.Any())
                        {
                            // Only one package string was requested, so only the first reported
                            // filename is used and any others are ignored.
                            foundPackageFileName = foundPackageFileNames.First();
                        }
                    });
                }

                if (string.IsNullOrEmpty(foundPackageFileName))
                {
                    // This is thrown inside the try, so it also reaches callers wrapped in
                    // PackageFromAvailableFeedsException.
                    throw new DeploymentFilenameNotFoundForPackageException(packageMetadata, exportInfo.PackageManager);
                }

                // The package is copied to the download cache only after a file was found. A copy
                // failure is wrapped too, and no path is returned.
                DownloadCacheHelpers.CopyPackageToDownloadCache(foundPackageFileName, exportInfo);
            }
            catch (Exception e)
            {
                // Every failure is rethrown wrapped with the package manager, so callers handle a
                // single exception type for this strategy.
                throw new PackageFromAvailableFeedsException(exportInfo.PackageManager, e);
            }

            // This is the filename reported by the package manager, which need not equal
            // outputPath.
            return foundPackageFileName;
        }

        /// <summary>
        /// Gets the sources feed files where the requested package can be found.
        /// </summary>
        /// <param name="packageMetadata">Metadata containing the package's information.</param>
        /// <param name="feedLocatorInfo">Information used by the strategy to find the feeds containing the package.</param>
        /// <returns>List of feeds where to find the package.</returns>
        public async Task<List<MediaFeedDefinition>> GetFeeds(
            PackageMetadata packageMetadata,
            IFeedLocatorInformation feedLocatorInfo)
        {
            var packageId = new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture);
            return await GetFeeds(packageId, feedLocatorInfo);
        }

        /// <summary>
        /// Gets the feed files where the requested package can be found.
        /// </summary>
        /// <param name="packageId">Identifier containing the package's information.</param>
        /// <param name="feedLocatorInfo">Information used by the strategy to find the feeds containing the package.</param>
        /// <returns>List of feeds where to find the package.</returns>
        public async Task<List<MediaFeedDefinition>> GetFeeds(
            PackageId packageId,
            IFeedLocatorInformation feedLocatorInfo)
        {
            var mediaFeeds = new List<MediaFeedDefinition>();
            try
            {
                EventHandler<FeedConfigurationAvailableEventArgs> availableHandler = (sender, e) =>
                {
                    // The event can carry results of other requests on the same package manager.
                    // The context passed below is this packageId instance, so reference equality
                    // keeps only this call's feeds.
                    if (ReferenceEquals(packageId, e.Context))
                    {
                        mediaFeeds.Add(new MediaFeedDefinition
                        {
                            // Given that the Package Manager feed name needs to be unique in this deployment, generate one
                            // based on the feed name that was provided back to us.
                            Name = feedLocatorInfo.GenerateUniqueFeedName(e.FeedConfiguration.Name),

                            // Use the feed path as returned to us in the event, which can just be accessed in Package Manager.
                            Path = e.FeedConfiguration.Uri,

                            Type = string.Empty
                        });
                    }
                };

                // Subscribe before the request starts so that no event raised while it runs is
                // missed.
                feedLocatorInfo.PackageManager.FeedConfigurationAvailable += availableHandler;
                try
                {
                    using (var findPackageRequest =
                        feedLocatorInfo.PackageManager.ListSourceFeedsForAvailablePackages(
                            new[] { packageId.PackageString }, context: packageId))
                    {
                        await Task.Run(() => findPackageRequest.WaitUntilRequestCompletes());
                    }
                }
                finally
                {
                    // Detach in finally so the handler, which captures mediaFeeds, does not stay
                    // attached after a failure or fire for later requests.
                    feedLocatorInfo.PackageManager.FeedConfigurationAvailable -= availableHandler;
                }

                // If no matching event arrived, no source feed offers the package. This is
                // reported as not found with its name and version.
                if (!mediaFeeds.Any())
                {
                    throw new NIPkgException(NIPkgConstants.kNIPkg_ErrPackageManagerPackageNotFound, feedLocatorInfo.PackageManager,
                        new[] { packageId.PackageName, packageId.Version });
                }
            }
            catch (Exception e)
            {
                // The not-found exception above is wrapped here as well.
                throw new PackageFromAvailableFeedsException(feedLocatorInfo.PackageManager, e);
            }

            return mediaFeeds;
        }
    }
}
