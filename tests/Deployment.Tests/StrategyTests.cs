/*
 * Runs each package locator strategy's GetPackage and GetFeeds against one feed holding app 1.2.0.
 * Success is checked through the returned path or feed, and failure through the exact wrapper
 * exception and its inner cause or error code. The constructor builds export information with
 * default options, resolves the download cache folder from it, creates the feed and reads the
 * app's metadata. One test exports a deployment whose package is nowhere to be found, checking
 * that the resulting error carries every strategy's cause in order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Deployment;
using Xunit;

namespace Deployment.Tests
{
    // Each package locator strategy through the calls that SelfContainedSource makes.
    public sealed class StrategyTests : IDisposable
    {
        /// <summary>
        /// FileName(App) is app_1.2.0_windows_x64.nipkg, the name these tests expect in the pool
        /// and the caches.
        /// </summary>
        private static readonly string App = PackageManagerFixture.Package("app", "1.2.0");
        private readonly PackageManagerFixture nipkg = new PackageManagerFixture();
        private readonly PackageManager packageManager = new PackageManager(null);
        private readonly DeploymentExportInformation exportInfo;
        private readonly string feed;
        private readonly PackageMetadata app;

        public StrategyTests()
        {
            // Options must be set first, because the cache folder helper on the next line reads
            // it.
            exportInfo = new DeploymentExportInformation(packageManager, nipkg.Output, null, CancellationToken.None, null, null, null) { Options = new PackageDeploymentOptions() };
            exportInfo.DownloadCacheDirectory = DownloadCacheHelpers.GetDownloadCacheDirectory(exportInfo);
            feed = nipkg.Feed("source", App);
            // The constructor cannot await, so it blocks on Result; Single requires the feed to
            // hold exactly one package.
            app = PackageManagerHelper.GetFeedContentsAsync(feed, packageManager).Result.Single();
        }

        public void Dispose()
        {
            nipkg.Dispose();
        }

        private string Pool => Path.Combine(nipkg.Output, "pool");

        /// <summary>
        /// Requires the strategy to report exactly one feed and returns that feed's path.
        /// </summary>
        private async Task<string> FeedOf(IPackageLocatorStrategy strategy) => (await strategy.GetFeeds(app, exportInfo)).Single().Path;

        /// <summary>
        /// Assert.ThrowsAsync matches the exact exception type T, not a derived one, and the helper
        /// returns its inner exception.
        /// </summary>
        private static async Task<Exception> CauseOf<T>(Func<Task> call) where T : Exception => (await Assert.ThrowsAsync<T>(call)).InnerException;

        [Fact]
        public async Task FeedStrategy()
        {
            var strategy = new PackageFromFeedStrategy(feed);
            Assert.Equal(Path.Combine(Pool, "app_1.2.0_windows_x64.nipkg"), await strategy.GetPackage(app, Pool, exportInfo));
            Assert.Equal(feed, await FeedOf(strategy));
            // An empty feed makes GetPackage fail with a wrapped NIPkgException carrying the
            // package-not-found code.
            var cause = await CauseOf<PackageFromFeedException>(() => new PackageFromFeedStrategy(nipkg.Feed("empty")).GetPackage(app, Pool, exportInfo));
            Assert.Equal(NIPkgConstants.kNIPkg_ErrPackageManagerPackageNotFound, Assert.IsType<NIPkgException>(cause).ErrorCode);
        }

        [Fact]
        public async Task InlineStrategy()
        {
            string file = Path.Combine(feed, PackageManagerFixture.FileName(App));
            Assert.True(File.Exists(await new PackageFromInlineStrategy(new PackageId("app", "1.2.0", "windows_x64"), file).GetPackage(app, nipkg.Root, exportInfo)));
            // The file is the same as before, but the id does not match its package, so the inline
            // strategy refuses it.
            await Assert.ThrowsAsync<PackageFromInlineException>(() => new PackageFromInlineStrategy(new PackageId("other", "1.0", "windows_x64"), file).GetPackage(app, nipkg.Root, exportInfo));
            // An inline file has no feed, so GetFeeds fails with the only-packages-export error
            // code.
            var cause = await CauseOf<PackageFromInlineException>(() => new PackageFromInlineStrategy(new PackageId("app", "1.2.0", "windows_x64"), file).GetFeeds(app, exportInfo));
            Assert.Equal(NIPkgResult.NIPkg_E_OnlyPackagesExportErrorCode, Assert.IsType<NIPkgException>(cause).ErrorCode);
        }

        [Fact]
        public async Task DownloadCacheStrategyAndTheCacheFolder()
        {
            // With no option set, the cache folder resolves under the NIPUBAPPDATADIR value that
            // the fixture wrote to the registry.
            Assert.Equal(nipkg.DownloadCache, exportInfo.DownloadCacheDirectory);
            var options = new DeploymentExportInformation(packageManager, nipkg.Output, null, CancellationToken.None, null, null, null) { Options = new PackageDeploymentOptions { DownloadCacheDirectory = "/cache" } };
            // An explicit DownloadCacheDirectory option takes precedence over the registry.
            Assert.Equal("/cache", DownloadCacheHelpers.GetDownloadCacheDirectory(options));

            var strategy = new PackageFromDownloadCacheStrategy();
            var cause = await CauseOf<PackageFromDownloadCacheException>(() => strategy.GetPackage(app, Pool, exportInfo));
            Assert.Equal(NIPkgResult.NIPkg_E_PackageLocatorPackageNotFoundInDownloadCacheErrorCode, Assert.IsType<NIPkgException>(cause).ErrorCode);

            // The available-feeds strategy puts what it downloads into the download cache.
            nipkg.Register("source", feed);
            // This call fills the download cache as a side effect; deleting the pool copy then
            // proves the cache strategy copies from the cache.
            await new PackageFromAvailableStrategy().GetPackage(app, Pool, exportInfo);
            File.Delete(Path.Combine(Pool, "app_1.2.0_windows_x64.nipkg"));
            Assert.Equal(Path.Combine(Pool, "app_1.2.0_windows_x64.nipkg"), await strategy.GetPackage(app, Pool, exportInfo));

            // A file in the cache that is another package is refused.
            File.WriteAllText(Path.Combine(nipkg.DownloadCache, "app_1.2.0_windows_x64.nipkg"), PackageManagerFixture.Package("app", "9.9.9"));
            await Assert.ThrowsAsync<PackageFromDownloadCacheException>(() => strategy.GetPackage(app, Pool, exportInfo));
            await Assert.ThrowsAsync<PackageFromDownloadCacheException>(() => strategy.GetFeeds(app, exportInfo));
        }

        [Fact]
        public async Task OriginalSourceStrategy()
        {
            // The install records SourceFeed, which is what lets the original-source strategy find
            // the feed.
            nipkg.Install(feed, App);
            // The installed package's metadata, with its SourceFeed, as PackageDependenciesSource gets it.
            var installed = (await PackageManagerHelper.ListDependenciesAsync(new[] { "app" }, new string[0], true, true, packageManager)).Single();
            var strategy = new PackageFromOriginalSourceStrategy();
            Assert.True(File.Exists(await strategy.GetPackage(installed, Pool, exportInfo)));
            Assert.Equal(feed, (await strategy.GetFeeds(installed, exportInfo)).Single().Path);
            // A bare PackageId resolves to the same feed as the full metadata does.
            Assert.Equal(feed, (await strategy.GetFeeds(new PackageId("app", "1.2.0", "windows_x64"), exportInfo)).Single().Path);

            // Not from a feed that is registered and disabled.
            nipkg.Register("source", feed, enabled: false);
            // The same feed, now registered as disabled, blocks the download with the
            // no-registered-feed code.
            var cause = await CauseOf<PackageFromOriginalSourceException>(() => strategy.GetPackage(installed, Pool, exportInfo));
            Assert.Equal(NIPkgResult.NIPkg_E_NoRegisteredFeedErrorCode, Assert.IsType<NIPkgException>(cause).ErrorCode);
            // An uninstalled package has no original source.
            await Assert.ThrowsAsync<PackageFromOriginalSourceException>(() => strategy.GetFeeds(new PackageId("other", "1.0", "windows_x64"), exportInfo));
        }

        [Fact]
        public async Task AvailableStrategy()
        {
            var strategy = new PackageFromAvailableStrategy();
            // With no feeds registered, nothing is found and the cause carries the
            // package-not-found code.
            var cause = await CauseOf<PackageFromAvailableFeedsException>(() => strategy.GetFeeds(app, exportInfo));
            Assert.Equal(NIPkgConstants.kNIPkg_ErrPackageManagerPackageNotFound, Assert.IsType<NIPkgException>(cause).ErrorCode);
            await Assert.ThrowsAsync<PackageFromAvailableFeedsException>(() => strategy.GetPackage(app, Pool, exportInfo));

            // An unrelated feed is registered first, so the strategy must pick the one feed that
            // holds app.
            nipkg.Register("other", nipkg.Feed("other", PackageManagerFixture.Package("lib", "1.0")));
            nipkg.Register("source", feed);
            Assert.Equal(feed, await FeedOf(strategy));
            Assert.True(File.Exists(await strategy.GetPackage(app, Pool, exportInfo)));
        }

        [Fact]
        public async Task InstalledCacheStrategy()
        {
            var strategy = new PackageFromCacheStrategy();
            await Assert.ThrowsAsync<PackageFromInstalledCacheException>(() => strategy.GetPackage(app, Pool, exportInfo));
            nipkg.Install(feed, App);
            // The feed's copy is gone, so success here can only come from the installed cache.
            File.Delete(Path.Combine(feed, PackageManagerFixture.FileName(App)));
            Assert.Equal(Path.Combine(Pool, "app_1.2.0_windows_x64.nipkg"), await strategy.GetPackage(app, Pool, exportInfo));
            // The installed cache is not a feed, so GetFeeds reports package-not-found.
            var cause = await CauseOf<PackageFromInstalledCacheException>(() => strategy.GetFeeds(app, exportInfo));
            Assert.Equal(NIPkgConstants.kNIPkg_ErrPackageManagerPackageNotFound, Assert.IsType<NIPkgException>(cause).ErrorCode);
        }

        [Fact]
        public async Task PackageThatNoStrategyLocatesCarriesEachStrategysCause()
        {
            nipkg.Install(feed, App);
            File.Delete(Path.Combine(feed, PackageManagerFixture.FileName(App)));
            // With the feed and installed copies removed and no store configured, every strategy
            // fails.
            File.Delete(Path.Combine(nipkg.State, "installed", PackageManagerFixture.FileName(App)));
            using (var deployment = new PackageDeployment("Suite", "", new SelfContainedProduct("App", "", "1", new PackageDependenciesSource(new PackageId("app"), SourceOutputType.SelfContained))))
            {
                var error = await Assert.ThrowsAsync<AggregateException>(() => deployment.Export(nipkg.Output, null, CancellationToken.None));
                // Flatten opens nested AggregateExceptions so that the single not-located error
                // can be picked out.
                var notLocated = error.Flatten().InnerExceptions.OfType<DeploymentCouldNotLocatePackageException>().Single();
                // The causes are expected in this order: download cache, original source,
                // available feeds, Store, installed cache.
                Assert.Equal(new[] { typeof(PackageFromDownloadCacheException), typeof(PackageFromOriginalSourceException), typeof(PackageFromAvailableFeedsException), typeof(PackageFromStoreApiException), typeof(PackageFromInstalledCacheException) },
                    Assert.IsType<AggregateException>(notLocated.InnerException).InnerExceptions.Select(cause => cause.GetType()));
            }
        }

        [Fact]
        public async Task StoreStrategyWithoutAStore()
        {
            var strategy = new PackageFromStoreStrategy();
            // Default options carry no Store configuration, so both methods fail for that reason.
            Assert.IsType<StoreApiNotConfiguredException>(await CauseOf<PackageFromStoreApiException>(() => strategy.GetPackage(app, Pool, exportInfo)));
            Assert.IsType<StoreApiNotConfiguredException>(await CauseOf<PackageFromStoreApiException>(() => strategy.GetFeeds(app, exportInfo)));
        }
    }
}
