using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Strategy to locate the package with the given version from an installed cache.
    /// </summary>
    /// <remarks>
    /// Getting feeds currently fails with a <see cref="PackageFromInstalledCacheException"/> because the feed
    /// information cannot be retrieved from the installed cache.
    /// </remarks>
    public class PackageFromCacheStrategy : IPackageLocatorStrategy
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
        /// Gets the requested package from the installed cache.
        /// </summary>
        /// <param name="packageMetadata">Metadata containing the package's information.</param>
        /// <param name="outputPath">Path where the package ideally will be.</param>
        /// <param name="exportInfo">Export information for the whole deployment, which is not used in this strategy.</param>
        /// <returns>Path indicating where the package is.</returns>
        public async Task<string> GetPackage(PackageMetadata packageMetadata, string outputPath, DeploymentExportInformation exportInfo)
        {
            // Starts empty so that a request that reports no filenames is caught by the
            // IsNullOrEmpty check below.
            var foundPackageFileName = string.Empty;
            var packageId = new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture);

            try
            {
                // Unlike the available-feeds strategy, no copy to the download cache follows a
                // successful lookup.
                using (var getPackageFromCacheRequest = exportInfo.PackageManager.GetFromCache(new[] { packageId.PackageString }, outputPath))
                {
                    // The blocking wait runs on a thread-pool thread so the caller can await it.
                    await Task.Run(() =>
                    {
                        getPackageFromCacheRequest.WaitUntilRequestCompletes();
                        var foundPackageFileNames = getPackageFromCacheRequest.GetDownloadedFilenames();
                        if (foundPackageFileNames.Any())
                        {
                            // One package string was requested, so only the first reported
                            // filename is used.
                            foundPackageFileName = foundPackageFileNames.First();
                        }
                    });
                }

                if (string.IsNullOrEmpty(foundPackageFileName))
                {
                    // This is thrown inside the try, so callers receive it wrapped in
                    // PackageFromInstalledCacheException.
                    throw new DeploymentFilenameNotFoundForPackageException(packageMetadata, exportInfo.PackageManager);
                }
            }
            catch (Exception e)
            {
                // All failures, including the not-found case above, are wrapped with the package
                // manager.
                throw new PackageFromInstalledCacheException(exportInfo.PackageManager, e);
            }

            return foundPackageFileName;
        }

        /// <summary>
        /// Gets the sources feed files where the requested package can be found, which is currently not possible.
        /// </summary>
        /// <param name="packageMetadata">Metadata containing the package's information.</param>
        /// <param name="feedLocatorInfo">Information used by the strategy to find the feeds containing the package.</param>
        /// <returns>List of feeds where to find the package.</returns>
        public Task<List<MediaFeedDefinition>> GetFeeds(PackageMetadata packageMetadata, IFeedLocatorInformation feedLocatorInfo)
        {
            // Both GetFeeds overloads always return a faulted task and never a feed list.
            return ThrowException(packageMetadata.PackageName, packageMetadata.Version, feedLocatorInfo.PackageManager);
        }

        /// <summary>
        /// Gets the sources feed files where the requested package can be found, which is currently not possible.
        /// </summary>
        /// <param name="packageId">Identifier containing the package's information.</param>
        /// <param name="feedLocatorInfo">Information used by the strategy to find the feeds containing the package.</param>
        /// <returns>List of feeds where to find the package.</returns>
        public Task<List<MediaFeedDefinition>> GetFeeds(PackageId packageId, IFeedLocatorInformation feedLocatorInfo)
        {
            return ThrowException(packageId.PackageName, packageId.Version, feedLocatorInfo.PackageManager);
        }

        /// <summary>
        /// This returns a faulted task instead of throwing, so the failure appears when the task is
        /// awaited rather than at the call. The inner not-found error carries only the name and
        /// version, not the architecture.
        /// </summary>
        private static Task<List<MediaFeedDefinition>> ThrowException(string packageName, string packageVersion, PackageManager packageManager)
        {
            // Feeds from an installed cache cannot be extracted.
            return Task.FromException<List<MediaFeedDefinition>>(new PackageFromInstalledCacheException(
                packageManager,
                new NIPkgException(NIPkgConstants.kNIPkg_ErrPackageManagerPackageNotFound, packageManager, new[] { packageName, packageVersion })));
        }
    }
}
