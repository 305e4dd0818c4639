/*
 * Locates each package for an export by downloading it from the feed recorded in its "SourceFeed"
 * metadata attribute. GetPackage reads that attribute, checks through a feed-configuration query
 * that the feed is not disabled, downloads the package into the output path and copies the result
 * into the download cache. The GetFeeds overloads instead return one feed definition pointing at
 * the source feed; they take the feed from the metadata attribute or from a providers query, and
 * can first confirm that the feed lists the exact package. Each query reports results through
 * package manager events, so every helper attaches a handler, waits for its request, then detaches
 * it in a finally block; the public methods wrap any failure in
 * PackageFromOriginalSourceException.
 */
using NationalInstruments.PackageManagement.Core;
using System;
using System.IO;
using System.Globalization;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// This strategy downloads the packages from the original feed (If it has one) to perform the export where the package is available.
    /// </summary>
    public class PackageFromOriginalSourceStrategy : IPackageLocatorStrategy
    {
        // A private class to prevent the compiler from reporting over-capture warnings.
        private sealed class IsFeedEnabledCallback
        {
            /// <summary>
            /// Feed URI that is compared by exact string equality against each reported
            /// configuration's Uri.
            /// </summary>
            private readonly string _sourceFeed;
            /// <summary>
            /// Stays null when no reported configuration matches the feed, which lets the caller
            /// tell "not registered" apart from "disabled".
            /// </summary>
            private bool? _isEnabled;

            public IsFeedEnabledCallback(string sourceFeed)
            {
                _sourceFeed = sourceFeed;
            }

            /// <summary>
            /// Resets the result, subscribes, runs one feed-configuration request tagged with this
            /// instance as context, and waits for it. Returns null when the feed was not reported,
            /// otherwise the Enabled flag of the last matching configuration.
            /// </summary>
            public async Task<bool?> GetIsEnabledAsync(PackageManager packageManager)
            {
                _isEnabled = null;
                try
                {
                    // Subscribing before the request is issued means configurations raised while
                    // it runs reach the handler.
                    packageManager.FeedConfigurationAvailable += OnFeedConfigurationAvailable;
                    using PackageManagement.Core.ClientLibraryRequest request = packageManager.GetFeedConfigurations(transactions: NIPkgTransactionFlag.NIPkg_DefaultTransaction, context: this);
                    await request.WaitUntilRequestCompletesAsync();
                }
                finally
                {
                    // Detaching in finally keeps the handler off the shared package manager even
                    // when the request throws.
                    packageManager.FeedConfigurationAvailable -= OnFeedConfigurationAvailable;
                }
                return _isEnabled;
            }

            /// <summary>
            /// Events from other requests on the same package manager carry a different context and
            /// are ignored, so only this instance's query can set the result.
            /// </summary>
            private void OnFeedConfigurationAvailable(object sender, FeedConfigurationAvailableEventArgs e)
            {
                if (e.Context == this
                    && e.FeedConfiguration.Uri == _sourceFeed)
                {
                    _isEnabled = e.FeedConfiguration.Enabled;
                }
            }
        }

        /// <summary>
        /// Determines whether the source feed should be verified that it has the package that should be retrieved
        /// (through the original source) before using it to download the package.
        /// </summary>
        public bool ShouldVerifyThatSourceFeedHasPackage { get; }

        /// <summary>
        /// Defaults to true, so GetFeeds checks the feed's contents unless the caller opts out.
        /// </summary>
        public PackageFromOriginalSourceStrategy(bool shouldVerifyThatSourceFeedHasPackage = true)
        {
            ShouldVerifyThatSourceFeedHasPackage = shouldVerifyThatSourceFeedHasPackage;
        }

        #region Package Locator Strategy
        public Task OnGetPackagesStarted(DeploymentExportInformation exportInfo)
        {
            return Task.CompletedTask;
        }

        public Task OnGetPackagesEnded(DeploymentExportInformation exportInfo)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Metadata without a usable SourceFeed fails with a no-registered-feed error before
        /// anything is downloaded.
        /// </summary>
        public async Task<string> GetPackage(PackageMetadata packageMetadata, string outputPath, DeploymentExportInformation exportInfo)
        {
            try
            {
                // Some packages install default in the image and are not downloaded from a feed. Therefore we need to find the original source first.
                string sourceFeed = packageMetadata.GetAttribute("SourceFeed", CultureInfo.InvariantCulture);

                // False covers both an empty SourceFeed and a feed whose configuration is
                // disabled; a feed with no reported configuration still passes.
                if (!await IsFeedEnabledAsync(exportInfo.PackageManager, sourceFeed))
                {
                    throw new NIPkgException(NIPkgResult.NIPkg_E_NoRegisteredFeedErrorCode, exportInfo.PackageManager, new[] { packageMetadata.PackageName, packageMetadata.Version });
                }

                PackageId packageId = new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture);
                string fileName = string.Empty;
                // The request is disposed only after the wait below has finished.
                using (ClientLibraryRequest downloadPackageCLR = exportInfo.PackageManager.DownloadPackage(new[] { packageId.PackageString }, new[] { sourceFeed }, outputPath))
                {
                    // The blocking wait runs on a thread-pool thread so the awaiting caller is not
                    // blocked.
                    await Task.Run(() =>
                    {
                        downloadPackageCLR.WaitUntilRequestCompletes();
                        IReadOnlyList<string> filenames = downloadPackageCLR.GetDownloadedFilenames();
                        // Only the first downloaded filename is used; an empty list leaves
                        // fileName empty and triggers the exception below.
                        if (filenames.Count != 0)
                        {
                            fileName = filenames[0];
                        }
                    });
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    throw new DeploymentFilenameNotFoundForPackageException(packageMetadata, exportInfo.PackageManager);
                }

                // A failure while copying into the download cache is also wrapped by the catch
                // below, even though the download succeeded.
                DownloadCacheHelpers.CopyPackageToDownloadCache(fileName, exportInfo);

                return fileName;
            }
            catch (Exception ex)
            {
                // Every exception is wrapped here, including the NIPkgException and
                // DeploymentFilenameNotFoundForPackageException thrown above.
                throw new PackageFromOriginalSourceException(exportInfo.PackageManager, ex);
            }
        }

        /// <summary>
        /// When doing an export for a specific set of packages and dependencies without PackageDownloadStrategy.PackagesFromOriginalSource, 
        /// the exporter iterates through each package and ignores the "feeds" returned from this function.
        /// </summary>
        public async Task<List<MediaFeedDefinition>> GetFeeds(PackageMetadata packageMetadata, IFeedLocatorInformation feedLocatorInfo)
        {
            try
            {
                PackageId packageId = new PackageId(packageMetadata.PackageName, packageMetadata.Version, packageMetadata.Architecture);
                // With metadata at hand the feed comes straight from the attribute, so no
                // providers query is needed.
                string sourceFeed = packageMetadata.GetAttribute("SourceFeed", CultureInfo.InvariantCulture);
                return await GetFeeds(packageId, sourceFeed, feedLocatorInfo);
            }
            catch (Exception ex)
            {
                throw new PackageFromOriginalSourceException(feedLocatorInfo.PackageManager, ex);
            }
        }

        /// <summary>
        /// When doing an export for a specific set of packages and dependencies without PackageDownloadStrategy.PackagesFromOriginalSource, 
        /// the exporter iterates through each package and ignores the "feeds" returned from this function.
        /// </summary>
        public async Task<List<MediaFeedDefinition>> GetFeeds(PackageId packageId, IFeedLocatorInformation feedLocatorInfo)
        {
            try
            {
                // A PackageId carries no attributes, so the source feed has to be looked up
                // through a providers query by package name.
                string sourceFeed = await GetSourceFeed(packageId.PackageName, feedLocatorInfo.PackageManager);
                return await GetFeeds(packageId, sourceFeed, feedLocatorInfo);
            }
            catch (Exception ex)
            {
                throw new PackageFromOriginalSourceException(feedLocatorInfo.PackageManager, ex);
            }
        }

        /// <summary>
        /// Shared by both public overloads: rejects an empty feed, optionally verifies the package
        /// is there, and returns a single definition whose name is made unique per package and
        /// whose Type is left empty.
        /// </summary>
        private async Task<List<MediaFeedDefinition>> GetFeeds(PackageId packageId, string sourceFeed, IFeedLocatorInformation feedLocatorInfo)
        {
            if (string.IsNullOrEmpty(sourceFeed))
            {
                throw new NIPkgException(NIPkgResult.NIPkg_E_NoRegisteredFeedErrorCode, feedLocatorInfo.PackageManager, new[] { packageId.PackageName, packageId.Version });
            }
            // When verification is on, each call lists the whole feed once, which costs a full
            // feed query per package.
            if (ShouldVerifyThatSourceFeedHasPackage)
            {
                if (!await FeedHasPackage(sourceFeed, packageId, feedLocatorInfo.PackageManager))
                {
                    throw new NIPkgException(NIPkgResult.NIPkg_E_PackageNotFoundInFeedErrorCode, feedLocatorInfo.PackageManager, new[] { packageId.PackageName, packageId.Version, sourceFeed });
                }
            }
            MediaFeedDefinition mediaFeedDefinition = new MediaFeedDefinition()
            {
                Name = feedLocatorInfo.GenerateUniqueFeedName(packageId.PackageName),
                Path = sourceFeed,
                Type = string.Empty
            };
            return new List<MediaFeedDefinition>
            {
               mediaFeedDefinition
            };
        }

        /// <summary>
        /// Matches providers by name only, ignoring version and architecture, so if several
        /// reported packages share the name the last event's SourceFeed wins. Returns empty when
        /// nothing matches, which the private GetFeeds turns into a no-registered-feed error.
        /// </summary>
        private static async Task<string> GetSourceFeed(string packageName, PackageManager packageManager)
        {
            string sourceFeed = string.Empty;
            EventHandler<PackageMetadataEventArgs> handler = (object sender, PackageMetadataEventArgs e) =>
            {
                if (e.PackageMetadata.PackageName == packageName)
                {
                    sourceFeed = e.PackageMetadata.GetAttribute("SourceFeed", CultureInfo.InvariantCulture);
                }
            };
            packageManager.PackageMetadataAvailable += handler;
            try
            {
                using PackageManagement.Core.ClientLibraryRequest request = packageManager.GetProviders(packageName, transactions: NIPkgTransactionFlag.NIPkg_DefaultTransaction);
                await Task.Run(() => { request.WaitUntilRequestCompletes(); });
            }
            finally
            {
                packageManager.PackageMetadataAvailable -= handler;
            }
            return sourceFeed;
        }

        /// <summary>
        /// Lists the whole feed and reports true if any package from this request equals the wanted
        /// name, version and architecture.
        /// </summary>
        private static async Task<bool> FeedHasPackage(string feed, PackageId packageToFind, PackageManager packageManager)
        {
            bool packageFound = false;
            EventHandler<PackageMetadataEventArgs> handler = (object sender, PackageMetadataEventArgs e) =>
            {
                PackageId feedPackage = new PackageId(e.PackageMetadata.PackageName,
                                                        e.PackageMetadata.Version,
                                                        e.PackageMetadata.Architecture);

                // Since we might be searching for one of many packages in the same feed, we need to check the result corresponds to the request.
                if (e.Context == packageToFind && packageToFind.Equals(feedPackage))
                {
                    // Once set, the flag is never cleared by later events, so any single match is
                    // enough.
                    packageFound = true;
                }
            };
            packageManager.PackageMetadataAvailable += handler;
            try
            {
                using PackageManagement.Core.ClientLibraryRequest findPackageCLR = packageManager.GetPackagesFromFeed(new string[] { feed }, transactions: NIPkgTransactionFlag.NIPkg_DefaultTransaction, context: packageToFind);
                await Task.Run(() => { findPackageCLR.WaitUntilRequestCompletes(); });
            }
            finally
            {
                packageManager.PackageMetadataAvailable -= handler;
            }
            return packageFound;
        }

        /// <summary>
        /// An empty feed returns false without querying.
        /// </summary>
        private static async Task<bool> IsFeedEnabledAsync(PackageManager packageManager, string sourceFeed)
        {
            if (string.IsNullOrEmpty(sourceFeed))
            {
                return false;
            }

            var callback = new IsFeedEnabledCallback(sourceFeed);
            // Null means no configuration matched, and it counts as enabled: a feed absent from
            // the configurations yields true, while one reported with Enabled false yields false.
            return await callback.GetIsEnabledAsync(packageManager) ?? true;
        }
        #endregion
    }
}
