/*
 * Exercises PackageDeployment.Export against packages and feeds that PackageManagerFixture builds,
 * and checks what lands in the output folder: the installer files, the suite definition read back
 * from bin/suite.dat, the nipkg files in pool and the Packages index of each product feed. xUnit
 * makes a new ExportTests, and so a new fixture, for each test, and calls Dispose afterward to
 * release it. Products are built from different DeploymentSource kinds and output types, and the
 * tests also follow the PackageExported, EulaExported and ProxyAuthenticationRequired events,
 * cancellation, the feeds left registered with the package manager, and the exceptions Export
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Deployment;
using Xunit;

namespace Deployment.Tests
{
    public sealed class ExportTests : IDisposable
    {
        private readonly PackageManagerFixture nipkg = new PackageManagerFixture();
        /// <summary>
        /// The third argument lists dependencies: a self-contained export of app brings lib and
        /// app-eula into the pool, and a partial product of app lists three packages.
        /// </summary>
        private static readonly string App = PackageManagerFixture.Package("app", "1.2.0", "lib, app-eula");
        private static readonly string Lib = PackageManagerFixture.Package("lib", "2.0.0");
        /// <summary>
        /// The eula plugin makes this package come through EulaExported rather than
        /// PackageExported, as the first test checks.
        /// </summary>
        private static readonly string Eula = PackageManagerFixture.Package("app-eula", "1.0.0", plugin: "eula");

        public void Dispose()
        {
            nipkg.Dispose();
        }

        /// <summary>
        /// Reads the suite definition back from bin/suite.dat in the output folder; each test
        /// checks its products against it.
        /// </summary>
        private static MediaSuiteDefinition Suite(string output) => MediaSuiteReader.ReadSuite(Path.Combine(output, "bin", "suite.dat"), null);

        [Fact]
        public async Task SelfContainedProductOfAnInstalledPackage()
        {
            string feed = nipkg.Feed("source", App, Lib, Eula);
            // Registering the feed and installing the three packages gives the
            // PackageDependenciesSource below an installed app to start from.
            nipkg.Register("source", feed);
            nipkg.Install(feed, App, Lib, Eula);
            var progress = new List<ExportProgress>();
            var exported = new List<string>();
            var eulas = new List<string>();
            using (var deployment = new PackageDeployment("Suite", "A suite", new SelfContainedProduct("App", "The app", "1", new PackageDependenciesSource(new PackageId("app"), SourceOutputType.SelfContained))))
            {
                deployment.PackageExported += (sender, e) => exported.Add(e.ExportedPackage.PackageName);
                deployment.EulaExported += (sender, e) => eulas.Add(e.ExportedPackage.PackageName);
                await deployment.Export(nipkg.Output, new SynchronousProgress<ExportProgress>(progress.Add), CancellationToken.None);
            }

            Assert.Equal("installer", File.ReadAllText(Path.Combine(nipkg.Output, "Install.exe")));
            Assert.True(File.Exists(Path.Combine(nipkg.Output, "bin", "Installer.dll")));
            var suite = Suite(nipkg.Output);
            Assert.Equal("Suite", suite.Name);
            var product = Assert.Single(suite.SuiteContents);
            Assert.Equal(new[] { "App", "app", "1.2.0", "windows_x64" }, new[] { product.Name, product.PackageName, product.PackageVersion, product.Architecture });
            // Pool file names have the form name_version_architecture.nipkg, so the part before
            // the first underscore is the package name; besides the product's three packages the
            // pool holds the package manager and its deployment support.
            Assert.Equal(new[] { "app", "app-eula", "lib", "ni-package-manager", "ni-package-manager-deployment-support" },
                Directory.GetFiles(Path.Combine(nipkg.Output, "pool")).Select(file => Path.GetFileName(file).Split('_')[0]).OrderBy(name => name));
            var productFeed = Assert.Single(product.Feeds);
            string index = File.ReadAllText(Path.Combine(nipkg.Output, "bin", productFeed.Path, "Packages"));
            // The product feed under bin points at the shared pool by a relative path two levels
            // up.
            Assert.Contains("Filename: ../../pool/app_1.2.0_windows_x64.nipkg", index);
            Assert.Contains("Package: lib", index);
            // The last progress report is about 1; the range allows for rounding of a fraction
            // near 1.
            Assert.InRange(progress.Last().Percentage, 0.99, 1.01);
            // Every exported package but app-eula comes through PackageExported; app-eula is
            // reported only through EulaExported.
            Assert.Equal(new[] { "app", "lib", "ni-package-manager", "ni-package-manager-deployment-support" }, exported.OrderBy(name => name));
            Assert.Equal(new[] { "app-eula" }, eulas);
        }

        [Fact]
        public async Task PartialProductNamesItsFeedAndCopiesNothing()
        {
            string feed = nipkg.Feed("partial", App, Lib, Eula);
            using (var deployment = new PackageDeployment("Suite", "", new PartialProduct("App", "", "1", new PartialSource(new PackageId("app", "1.2.0", "windows_x64"), feed))))
            {
                await deployment.Export(nipkg.Output, null, CancellationToken.None);
            }

            var product = Assert.Single(Suite(nipkg.Output).SuiteContents);
            // The suite records the source feed by its own path and lists all three packages of
            // app's tree, while no app file is copied into the pool.
            Assert.Equal(feed, Assert.Single(product.Feeds).Path);
            Assert.Equal(3, product.Packages.Count);
            // The "app" prefix covers both the app and the app-eula files.
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(nipkg.Output, "pool")), file => Path.GetFileName(file).StartsWith("app", StringComparison.Ordinal));

            // A feed that holds no package fails the product.
            string empty = nipkg.Feed("empty");
            using (var deployment = new PackageDeployment("Suite", "", new PartialProduct("App", "", "1", new PartialSource(new PackageId("app"), empty))))
            {
                var error = await Assert.ThrowsAsync<AggregateException>(() => deployment.Export(Path.Combine(nipkg.Root, "output2"), null, CancellationToken.None));
                // Export wraps the failure in an AggregateException; the last NIPkgException of
                // the flattened tree carries the feed error.
                Assert.Equal(NIPkgResult.ErrorFeedInvalid, error.Flatten().InnerExceptions.OfType<NIPkgException>().Last().ErrorCode);
            }
        }

        [Fact]
        public async Task DependenciesAsFeedsOrAsAFeedThatReferencesThem()
        {
            string feed = nipkg.Feed("source", App, Lib, Eula);
            nipkg.Register("source", feed);
            nipkg.Install(feed, App, Lib, Eula);
            // Partial leaves the packages in the source feed; AbsolutePartial writes a feed under
            // feeds/app whose index names them by absolute path.
            var partial = new PackageDependenciesSource(new PackageId("app"), SourceOutputType.Partial);
            var absolute = new PackageDependenciesSource(new PackageId("app"), SourceOutputType.AbsolutePartial);
            using (var deployment = new PackageDeployment("Suite", "", new SelfContainedProduct("Partial", "", "1", partial)))
            {
                deployment.AddProduct(new SelfContainedProduct("Absolute", "", "1", absolute));
                await deployment.Export(nipkg.Output, null, CancellationToken.None);
            }

            var products = Suite(nipkg.Output).SuiteContents;
            // Both also name a feed of the EULA, which goes into the pool whatever the output type.
            Assert.Contains(feed, products[0].Feeds.Select(f => f.Path));
            Assert.DoesNotContain(Path.Combine("..", "feeds", "app"), products[0].Feeds.Select(f => f.Path));
            // Feed paths in the suite are relative to bin, so ../feeds/app resolves to the feeds
            // folder at the top of the output.
            var referencingFeed = products[1].Feeds.Single(f => f.Path == Path.Combine("..", "feeds", "app"));
            string index = File.ReadAllText(Path.Combine(nipkg.Output, "bin", referencingFeed.Path, "Packages"));
            // The index names each package by its full path inside the source feed instead of
            // copying it.
            Assert.Contains("Filename: " + Path.Combine(feed, PackageManagerFixture.FileName(Lib)), index);
            Assert.Contains("Filename: " + Path.Combine(feed, PackageManagerFixture.FileName(App)), index);
            // The EULA is exported into the pool in both cases; the source feed stayed registered only once.
            Assert.True(File.Exists(Path.Combine(nipkg.Output, "pool", PackageManagerFixture.FileName(Eula))));
            Assert.Equal(new[] { "source" }, nipkg.RegisteredFeedNames());
        }

        [Fact]
        public async Task DynamicProductFromFeedsAndAnInlinePackageLeftOutAsSourceDependency()
        {
            string feed = nipkg.Feed("source", App, Lib, Eula);
            string plugin = PackageManagerFixture.Package("plugin", "3.0.0");
            // The plugin file sits in a feed of its own and is named by its path so an
            // InlinePackageSource can take it; tool depends on plugin, and only tool is installed.
            string pluginFile = Path.Combine(nipkg.Feed("files", plugin), PackageManagerFixture.FileName(plugin));
            string tool = PackageManagerFixture.Package("tool", "1.0.0", "plugin");
            string toolFeed = nipkg.Feed("tools", tool);
            nipkg.Install(toolFeed, tool);
            var inline = new InlinePackageSource(pluginFile);
            var dependencies = new PackageDependenciesSource(new PackageId("tool"), SourceOutputType.SelfContained);
            // Adding the inline source to the SourceDependenciesHandler of the dependencies source
            // leaves plugin to the inline source, through which it still reaches the Tool product
            // and the pool.
            dependencies.SourceDependenciesHandler.Add(inline);
            // A null architecture leaves the choice to the feed, which holds one build of app.
            using (var deployment = new PackageDeployment("Suite", "", new DynamicProduct("App", "", "1", new FeedPackageSource(new PackageId("app", "1.2.0", null), feed))))
            {
                // The Tool product is given both sources, with the inline one first.
                deployment.AddProduct(new SelfContainedProduct("Tool", "", "1", new PackageId("tool"), new DeploymentSource[] { inline, dependencies }));
                await deployment.Export(nipkg.Output, null, CancellationToken.None);
            }

            var products = Suite(nipkg.Output).SuiteContents;
            Assert.Equal(new[] { "app", "app-eula", "lib" }, products[0].Packages.Select(p => p.PackageName).OrderBy(n => n));
            Assert.Equal(new[] { "plugin", "tool" }, products[1].Packages.Select(p => p.PackageName).OrderBy(n => n));
            Assert.True(File.Exists(Path.Combine(nipkg.Output, "pool", PackageManagerFixture.FileName(plugin))));
            Assert.True(File.Exists(Path.Combine(nipkg.Output, "pool", PackageManagerFixture.FileName(tool))));
        }

        [Fact]
        public async Task ExportPicksTheNamedArchitectureOfAPackage()
        {
            // The feed holds two builds of dual-arch 1.0.0, windows_x86 and the default
            // windows_x64; only the x64 file may end up in the pool.
            string feed = nipkg.Feed("source", PackageManagerFixture.Package("dual-arch", "1.0.0", architecture: "windows_x86"), PackageManagerFixture.Package("dual-arch", "1.0.0"));
            var source = new FeedPackageSource(new PackageId("dual-arch", "1.0.0", "windows_x64"), feed);
            using (var deployment = new PackageDeployment("Suite", "", new SelfContainedProduct("Dual", "", "1", source)))
            {
                await deployment.Export(nipkg.Output, null, CancellationToken.None);
            }

            Assert.Equal("windows_x64", Assert.Single(Suite(nipkg.Output).SuiteContents).Architecture);
            Assert.Equal(new[] { "dual-arch_1.0.0_windows_x64.nipkg" },
                Directory.GetFiles(Path.Combine(nipkg.Output, "pool"), "dual-arch*").Select(Path.GetFileName));
        }

        [Fact]
        public async Task ExportFailures()
        {
            Directory.CreateDirectory(nipkg.Output);
            // A file already in the output folder makes the first export below throw IOException.
            File.WriteAllText(Path.Combine(nipkg.Output, "file"), "");
            string feed = nipkg.Feed("source", App, Lib, Eula);
            using (var deployment = new PackageDeployment("Suite", "", new DynamicProduct("App", "", "1", new FeedPackageSource(new PackageId("app"), feed))))
            {
                await Assert.ThrowsAsync<IOException>(() => deployment.Export(nipkg.Output, null, CancellationToken.None));
                // A folder name of 300 characters makes the output path too long for export.
                await Assert.ThrowsAsync<DeploymentPathTooLongException>(() => deployment.Export(Path.Combine(nipkg.Root, new string('x', 300)), null, CancellationToken.None));
            }

            using (var deployment = new PackageDeployment("Suite", "", new DynamicProduct("Missing", "", "1", new FeedPackageSource(new PackageId("missing"), feed))))
            {
                var error = await Assert.ThrowsAsync<AggregateException>(() => deployment.Export(Path.Combine(nipkg.Root, "output2"), null, CancellationToken.None));
                // A product whose package no feed holds fails with
                // kNIPkg_WarningProductDidNotExport as the first inner exception, and the message
                // names the product in quotes.
                var productError = Assert.IsType<NIPkgException>(error.InnerExceptions[0]);
                Assert.Equal(NIPkgConstants.kNIPkg_WarningProductDidNotExport, productError.ErrorCode);
                Assert.Contains("'Missing'", productError.Message);
            }

            // NI Package Manager's deployment feed that cannot be read is unregistered again; its packages come from a registered feed.
            string nipm = Path.Combine(nipkg.Root, "feeds", "nipm");
            // The deployment-support folder loses its ni-package-manager-packages, which from here
            // on live only in the registered nipm feed.
            Directory.Move(Path.Combine(nipkg.Support, "ni-package-manager-packages"), nipm);
            nipkg.Register("nipm", nipm);
            using (var deployment = new PackageDeployment("Suite", "", new DynamicProduct("App", "", "1", new FeedPackageSource(new PackageId("app"), feed))))
            {
                await deployment.Export(Path.Combine(nipkg.Root, "output4"), null, CancellationToken.None);
            }
            Assert.Equal(new[] { "nipm" }, nipkg.RegisteredFeedNames());

            // Without NI Package Manager's deployment-support folder nothing is exported.
            Microsoft.Win32.Registry.SetValue(PackageManagerFixture.NipkgKey, "DeploymentSupport", "");
            // An empty DeploymentSupport value in the package manager's registry key leaves the
            // folder unfound, and Export throws NIPkgException directly rather than wrapped in an
            // AggregateException.
            using (var deployment = new PackageDeployment("Suite", "", new DynamicProduct("App", "", "1", new FeedPackageSource(new PackageId("app"), feed))))
            {
                var error = await Assert.ThrowsAsync<NIPkgException>(() => deployment.Export(Path.Combine(nipkg.Root, "output3"), null, CancellationToken.None));
                Assert.Equal(NIPkgResult.NIPKG_DIRECTORY_NOT_FOUND, error.ErrorCode);
            }
        }

        [Fact]
        public async Task ExportCancelledWhileItsPackagesAreExportedStopsTheProduct()
        {
            nipkg.Register("source", nipkg.Feed("source", App, Lib, Eula));
            // The configured proxy makes downloads raise ProxyAuthenticationRequired, which gives
            // the test a point inside the export to cancel from.
            nipkg.Configure("nipkg.proxy", "http://localhost:3128");
            var exported = new List<string>();
            var source = new PackageDependenciesSource(new PackageId("app"), SourceOutputType.SelfContained) { AvailableDependencies = true };
            using (var cancellation = new CancellationTokenSource())
            using (var deployment = new PackageDeployment("Suite", "", new SelfContainedProduct("App", "", "1", source)))
            {
                // The product's downloads (after NI Package Manager's own packages) ask for the proxy: the caller cancels there.
                deployment.ProxyAuthenticationRequired += (sender, e) => { e.Handled = true; if (exported.Contains("ni-package-manager")) cancellation.Cancel(); };
                deployment.PackageExported += (sender, e) => exported.Add(e.ExportedPackage.PackageName);
                // ThrowsAnyAsync also accepts TaskCanceledException and other types derived from
                // OperationCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => deployment.Export(nipkg.Output, null, cancellation.Token));
            }

            // The cancellation comes before app's download, so app is never reported as exported.
            Assert.DoesNotContain("app", exported);
        }

        [Fact]
        public async Task DotNetFrameworkFeedIsRegisteredForTheExportAndProxyAuthenticationReachesTheCaller()
        {
            // A package that only the deployment-support feed of the .NET Framework holds.
            string runtime = PackageManagerFixture.Package("dotnet-runtime", "4.8.0");
            // The runtime package goes only into the Packages folder of the .NET Framework support
            // feed; this test registers no feed itself.
            nipkg.Feed(Path.Combine(nipkg.Support, "ni-package-manager-packages-wine", "Packages"), runtime);
            nipkg.Configure("nipkg.proxy", "http://localhost:3128");
            var proxies = new List<Uri>();
            var source = new PackageDependenciesSource(new PackageId("dotnet-runtime"), SourceOutputType.SelfContained) { AvailableDependencies = true };
            using (var deployment = new PackageDeployment("Suite", "", new SelfContainedProduct("Runtime", "", "4", source), new PackageDeploymentOptions { ExcludeDotNetFrameworkPackage = true }))
            {
                deployment.ProxyAuthenticationRequired += (sender, e) => { proxies.Add(e.ProxyUrl); e.Handled = true; };
                await deployment.Export(nipkg.Output, null, CancellationToken.None);
                // The handler records each proxy request; the first names the configured proxy
                // URL.
                Assert.Equal(new Uri("http://localhost:3128"), proxies.First());
                Assert.True(File.Exists(Path.Combine(nipkg.Output, "pool", PackageManagerFixture.FileName(runtime))));
                // The support feed used for the export is no longer registered once it ends,
                // leaving no registered feed.
                Assert.Empty(nipkg.RegisteredFeedNames());
            }

            // Unhandled, the proxy stops the downloads.
            using (var deployment = new PackageDeployment("Suite", "", new SelfContainedProduct("Runtime", "", "4", source), new PackageDeploymentOptions { ExcludeDotNetFrameworkPackage = true }))
            {
                // Without a handler that sets Handled the downloads fail; ThrowsAnyAsync also
                // accepts types derived from NIPkgException.
                await Assert.ThrowsAnyAsync<NIPkgException>(() => deployment.Export(Path.Combine(nipkg.Root, "output2"), null, CancellationToken.None));
            }
        }
    }
}
