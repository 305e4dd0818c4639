/*
 * Checks that products read from online installers are resolved through a Store catalog, and that
 * packages found only through the Store can still be exported. The constructor writes a JSON
 * catalog file that points at a local feed. OnlineInstaller writes executables whose
 * NIPKG_ONLINE_INSTALL resource names a schema version and a download-item Guid. Store() wraps the
 * catalog's file URI in a StoreApiConfiguration, with an optional proxy. The last test calls
 * PackageFromStoreStrategy directly to see how the connectivity settings change its result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Deployment;
using NationalInstruments.PackageManagement.Store;
using Xunit;

namespace Deployment.Tests
{
    public sealed class OnlineTests : IDisposable
    {
        private readonly PackageManagerFixture nipkg = new PackageManagerFixture();
        private readonly string storeFeed;
        private readonly string catalog;

        public OnlineTests()
        {
            // App 1.10.0 depends on lib and app 1.2.0 has no dependency, so an export can tell
            // which app version was chosen by whether lib is present.
            storeFeed = nipkg.Feed("store", PackageManagerFixture.Package("app", "1.10.0", "lib"), PackageManagerFixture.Package("app", "1.2.0"), PackageManagerFixture.Package("lib", "2.0.0"));
            // Doubled braces are literal braces for string.Format, and {0} fills both
            // UpdateVersion and PackageVersion.
            string update = "{{\"UpdateVersion\":\"{0}\",\"PackageName\":\"app\",\"PackageVersion\":\"{0}\",\"Architecture\":\"windows_x64\"}}";
            // Slots: {0} Name, {1} PackageName, {2} PackageVersion, {3} DownloadItemVersion, {4}
            // Preselected as a bare JSON true or false; the feed path is concatenated in before
            // formatting.
            string content = "{{\"Name\":\"{0}\",\"PackageName\":\"{1}\",\"PackageVersion\":\"{2}\",\"Architecture\":\"windows_x64\",\"DownloadItemVersion\":\"{3}\",\"Preselected\":{4},\"Feeds\":[{{\"Path\":\"" + storeFeed + "\"}}]}}";
            catalog = Path.Combine(nipkg.Root, "catalog.json");
            // item-app lists updates in the order 1.9.0, 1.10.0, 1.2.0, and the feed has no 1.9.0.
            // The test at 117 expects 1.10.0, which is neither the first listed nor the greatest
            // as plain text. item-suite holds App preselected at 1.10 and Lib unselected at 2.0.
            File.WriteAllText(catalog, "{\"Items\":[{\"Id\":\"item-app\",\"Name\":\"App\",\"ShortDescription\":\"The app\",\"IsSuite\":false,\"DownloadItems\":[{\"Installers\":[{\"Guid\":\"GUID-APP\",\"Updates\":["
                + string.Join(",", new[] { "1.9.0", "1.10.0", "1.2.0" }.Select(version => string.Format(update, version)))
                + "],\"Repositories\":[{\"Path\":\"" + storeFeed + "\",\"PackageName\":\"app\",\"FeedType\":\"\"}]}]}]},"
                + "{\"Id\":\"item-suite\",\"Name\":\"Suite\",\"IsSuite\":true,\"DownloadItems\":[{\"Installers\":[{\"Guid\":\"GUID-SUITE\",\"SuiteContents\":["
                + string.Format(content, "App", "app", "1.10.0", "1.10", "true") + "," + string.Format(content, "Lib", "lib", "2.0.0", "2.0", "false") + "]}]}]}]}");
        }

        public void Dispose()
        {
            nipkg.Dispose();
        }

        private StoreApiConfiguration Store(string proxy = null) => new StoreApiConfiguration(new Uri(catalog), "key", false, "tests", proxy);

        /// <summary>
        /// The OTHER resource is written before the online-install resource, so detection is
        /// exercised with more than one resource in the file.
        /// </summary>
        private string OnlineInstaller(string name, string schemaVersion, string id)
        {
            string path = Path.Combine(nipkg.Root, name);
            ExeWriter.Write(path, ExeWriter.Resource("OTHER", "x"), ExeWriter.Resource("NIPKG_ONLINE_INSTALL", "<nipkgOnlineInstall schemaVersion=\"" + schemaVersion + "\"><downloadItem id=\"" + id + "\"/></nipkgOnlineInstall>"));
            return path;
        }

        [Fact]
        public async Task OnlineInstallerProductsComeFromTheStore()
        {
            using (var deployment = new PackageDeployment(options: new PackageDeploymentOptions(storeApiConfiguration: Store())))
            {
                // GUID-APP matches the Guid of item-app, so the product's fields come from that
                // catalog item and its chosen update.
                var app = Assert.Single(await deployment.GetDeployableProductsFromInstaller(OnlineInstaller("app.exe", "20.0", "GUID-APP"), CancellationToken.None));
                Assert.Equal(new[] { "App", "The app", "1.10.0", "app", "1.10.0" }, new[] { app.ProductDefinition.Name, app.ProductDefinition.ShortDescription,
                    app.ProductDefinition.MajorVersion, app.ProductDefinition.PackageName, app.ProductDefinition.PackageVersion });

                var suite = (await deployment.GetDeployableProductsFromInstaller(OnlineInstaller("suite.exe", "20.0", "GUID-SUITE"), CancellationToken.None)).ToList();
                // The expected MajorVersion values, 1.10 and 2.0, are each item's
                // DownloadItemVersion, not its PackageVersion, and Preselect follows the
                // Preselected flag.
                Assert.Equal(new[] { "App 1.10 True", "Lib 2.0 False" }, suite.Select(p => p.ProductDefinition.Name + " " + p.ProductDefinition.MajorVersion + " " + p.Preselect));

                // The product's packages come from the repositories that the Store names.
                deployment.AddProduct(app);
                // App 1.10.0 pulls in lib, so both files are expected in the pool; both are found
                // through the repository that the catalog names.
                await deployment.Export(nipkg.Output, null, CancellationToken.None);
                Assert.True(File.Exists(Path.Combine(nipkg.Output, "pool", "app_1.10.0_windows_x64.nipkg")));
                Assert.True(File.Exists(Path.Combine(nipkg.Output, "pool", "lib_2.0.0_windows_x64.nipkg")));

                // Same Guid as before, but schema version 99.0, so only the version check can
                // reject it.
                await Assert.ThrowsAsync<IncompatibleInstallerVersionException>(() => deployment.GetDeployableProductsFromInstaller(OnlineInstaller("new.exe", "99.0", "GUID-APP"), CancellationToken.None));
                string deprecated = Path.Combine(nipkg.Root, "deprecated.exe");
                // A CABINET resource together with a RUNPROGRAM resource is expected to count as
                // deprecated; the same CABINET alone at 134 counts as invalid.
                ExeWriter.Write(deprecated, ExeWriter.Resource("CABINET", "cab"), ExeWriter.Resource("RUNPROGRAM", "PreInstall.exe /q"));
                await Assert.ThrowsAsync<DeprecatedInstallerException>(() => deployment.GetDeployableProductsFromInstaller(deprecated, CancellationToken.None));
                string plain = Path.Combine(nipkg.Root, "plain.exe");
                ExeWriter.Write(plain, ExeWriter.Resource("CABINET", "cab"));
                await Assert.ThrowsAsync<InvalidInstallerException>(() => deployment.GetDeployableProductsFromInstaller(plain, CancellationToken.None));
            }
        }

        [Fact]
        public async Task PackagesThatOnlyTheStoreHasAreExportedThroughIt()
        {
            // App 1.2.0 is installed from a feed that is then deleted, and its installed-cache
            // copy is removed too. That leaves the Store's feed, which also holds app 1.2.0, as
            // the only source.
            string gone = nipkg.Feed("gone", PackageManagerFixture.Package("app", "1.2.0"));
            nipkg.Install(gone, PackageManagerFixture.Package("app", "1.2.0"));
            Directory.Delete(gone, true);
            File.Delete(Path.Combine(nipkg.State, "installed", "app_1.2.0_windows_x64.nipkg"));
            var proxies = new List<Uri>();
            // The product's packages are app and its dependencies as they are installed, written
            // out self-contained.
            var product = new SelfContainedProduct("App", "", "1", new PackageDependenciesSource(new PackageId("app"), SourceOutputType.SelfContained));
            using (var deployment = new PackageDeployment("Suite", "", product, new PackageDeploymentOptions(storeApiConfiguration: Store("http://localhost:3128"))))
            {
                // The handler records each proxy that asks for authentication and marks the
                // request handled; the assertion at 156 requires the configured proxy to be among
                // them.
                deployment.ProxyAuthenticationRequired += (sender, e) => { proxies.Add(e.ProxyUrl); e.Handled = true; };
                await deployment.Export(nipkg.Output, null, CancellationToken.None);
            }

            Assert.True(File.Exists(Path.Combine(nipkg.Output, "pool", "app_1.2.0_windows_x64.nipkg")));
            // Besides the pool, the package downloaded through the Store is expected to land in
            // the download cache under the fixture's app-data folder.
            Assert.True(File.Exists(Path.Combine(nipkg.DownloadCache, "app_1.2.0_windows_x64.nipkg")));
            Assert.Contains(new Uri("http://localhost:3128"), proxies);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("nipkg.enable-NI-connectivity")]
        [InlineData("allow-NI-connectivity")]
        public async Task StoreStrategyNamesTheStoreFeedsUnlessConnectivityIsOff(string connectivityKey)
        {
            // Each non-null key is written as false into config.conf, and the test expects either
            // one to switch the Store lookup off.
            if (connectivityKey != null)
                nipkg.Configure(connectivityKey, "false");
            var packageManager = new PackageManager(null);
            var storeApi = new StoreApi("tests", null);
            // The StoreApi is initialized straight from the catalog file, without a
            // PackageDeployment, and attached to the export information at 170.
            await storeApi.InitAsync(new CachedServiceDefinitionFactory(new Uri(catalog), "key", "tests"), CultureInfo.InvariantCulture);
            var exportInfo = new DeploymentExportInformation(packageManager, nipkg.Output, null, CancellationToken.None, null, null, null) { StoreApi = storeApi };
            var app = (await PackageManagerHelper.GetFeedContentsAsync(storeFeed, packageManager)).First(p => p.Version == "1.2.0");
            var strategy = new PackageFromStoreStrategy();
            if (connectivityKey == null)
            {
                // With no connectivity setting, exactly one feed is expected, and it is the local
                // store feed that the catalog names.
                Assert.Equal(storeFeed, (await strategy.GetFeeds(app, exportInfo)).Single().Path);
            }
            else
            {
                // With connectivity off, the failure is wrapped in PackageFromStoreApiException,
                // and StoreApiNotConfiguredException is its cause.
                var error = await Assert.ThrowsAsync<PackageFromStoreApiException>(() => strategy.GetFeeds(app, exportInfo));
                Assert.IsType<StoreApiNotConfiguredException>(error.InnerException);
            }
        }
    }
}
