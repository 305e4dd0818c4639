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
        private static readonly string App = PackageManagerFixture.Package("app", "1.2.0", "lib, app-eula");
        private static readonly string Lib = PackageManagerFixture.Package("lib", "2.0.0");
        private static readonly string Eula = PackageManagerFixture.Package("app-eula", "1.0.0", plugin: "eula");

        public void Dispose()
        {
            nipkg.Dispose();
        }

        private static MediaSuiteDefinition Suite(string output) => MediaSuiteReader.ReadSuite(Path.Combine(output, "bin", "suite.dat"), null);

        [Fact]
        public async Task SelfContainedProductOfAnInstalledPackage()
        {
            string feed = nipkg.Feed("source", App, Lib, Eula);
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
            Assert.Equal(new[] { "app", "app-eula", "lib", "ni-package-manager", "ni-package-manager-deployment-support" },
                Directory.GetFiles(Path.Combine(nipkg.Output, "pool")).Select(file => Path.GetFileName(file).Split('_')[0]).OrderBy(name => name));
            var productFeed = Assert.Single(product.Feeds);
            string index = File.ReadAllText(Path.Combine(nipkg.Output, "bin", productFeed.Path, "Packages"));
            Assert.Contains("Filename: ../../pool/app_1.2.0_windows_x64.nipkg", index);
            Assert.Contains("Package: lib", index);
            Assert.InRange(progress.Last().Percentage, 0.99, 1.01);
            Assert.Equal(new[] { "app", "lib", "ni-package-manager", "ni-package-manager-deployment-support" }, exported.OrderBy(name => name));
            Assert.Equal(new[] { "app-eula" }, eulas);
        }
    }
}
