using NationalInstruments.PackageManagement.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// This strategy downloads the packages from a specified feed instead of the usual feeds to perform the export where the package is available.
    /// </summary>
    public class PackageFromFeedStrategy : IPackageLocatorStrategy
    {
        /// <summary>
        /// Specifies the feed that gets used when downloading files to perform the export.
        /// </summary>
        private string _feedPath;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="feedPath">Feed to download files from</param>
        public PackageFromFeedStrategy(string feedPath)
        {
            _feedPath = feedPath;
        }

        #region Package Locator Strategy
        /// <summary>
        /// This strategy needs no setup or teardown around the export.
        /// </summary>
        public Task OnGetPackagesStarted(DeploymentExportInformation exportInfo)
        {
            return Task.CompletedTask;
        }

        public Task OnGetPackagesEnded(DeploymentExportInformation exportInfo)
        {
            return Task.CompletedTask;
        }

        public async Task<string> GetPackage(PackageMetadata packageMetadata, string outputPath, DeploymentExportInformation exportInfo)
        {
            PackageId packageId = new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture);
            string fileName = string.Empty;
            try
            {
                // The download searches only the configured feed, not the usual feeds.
                using (ClientLibraryRequest downloadPackageCLR = exportInfo.PackageManager.DownloadPackage(new[] { packageId.PackageString }, new[] { _feedPath }, outputPath))
                {
                    // The wait blocks, so it runs on a pool thread; the request is disposed only
                    // after that task finishes, because the await sits inside the using.
                    await Task.Run(() =>
                        {
                            downloadPackageCLR.WaitUntilRequestCompletes();
                            var filenames = downloadPackageCLR.GetDownloadedFilenames();
                            if (filenames.Any())
                            {
                                // Only the first downloaded file is returned; any others are
                                // ignored.
                                fileName = filenames.First();
                            }
                        });
                }

                // An empty filename list leaves fileName empty, which is treated as failure.
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new DeploymentFilenameNotFoundForPackageException(packageMetadata, exportInfo.PackageManager);
                }
            }
            catch (Exception ex)
            {
                // Every failure is wrapped here, including the not-found exception thrown above,
                // which reaches the caller as the inner exception.
                throw new PackageFromFeedException(_feedPath, exportInfo.PackageManager, ex);
            }
            return fileName;
        }

        /// <summary>
        /// When doing an export for a specific set of packages and dependencies without PackageDownloadStrategy.PackagesFromFeed, 
        /// the exporter iterates through each package and ignores the "feeds" returned from this function.
        /// </summary>
        public Task<List<MediaFeedDefinition>> GetFeeds(PackageMetadata packageMetadata, IFeedLocatorInformation feedLocatorInfo)
        {
            PackageId packageId = new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture);
            return GetFeeds(packageId, feedLocatorInfo);
        }

        /// <summary>
        /// When doing an export for a specific set of packages and dependencies without PackageDownloadStrategy.PackagesFromFeed, 
        /// the exporter iterates through each package and ignores the "feeds" returned from this function.
        /// </summary>
        public Task<List<MediaFeedDefinition>> GetFeeds(PackageId packageId, IFeedLocatorInformation feedLocatorInfo)
        {
            try
            {
                // Every package gets the same feed path; only the name is made unique per package.
                MediaFeedDefinition mediaFeedDefinition = new MediaFeedDefinition()
                {
                    Name = feedLocatorInfo.GenerateUniqueFeedName(packageId.PackageName),
                    Path = _feedPath,
                    Type = string.Empty
                };
                return Task.FromResult(new List<MediaFeedDefinition>
                {
                    mediaFeedDefinition
                });
            }
            catch (Exception ex)
            {
                var e = new PackageFromFeedException(_feedPath, feedLocatorInfo.PackageManager, ex);
                // Returned as a faulted task rather than thrown, so the error surfaces when the
                // caller awaits, not at the call itself.
                return Task.FromException<List<MediaFeedDefinition>>(e);
            }
        }
        #endregion
    }
}
