/*
 * Exports a one-product deployment to an installer, then checks that reading the installer, or its
 * folder, back gives a DynamicProduct with the same definition and preselection. It also checks
 * that this recovered product can be exported again, bringing along its dependency. Then it checks
 * three edge cases: a cancelled token gives an empty list, a missing file throws
 * InvalidInstallerException, and a suite.dat with a raised schema version throws
 * IncompatibleInstallerVersionException. Each test instance owns a fresh fixture that Dispose
 * removes.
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
    public sealed class InstallerTests : IDisposable
    {
        private readonly PackageManagerFixture nipkg = new PackageManagerFixture();

        public void Dispose()
        {
            nipkg.Dispose();
        }

        [Fact]
        public async Task ProductsOfAnExportedInstallerExportAgain()
        {
            // The product names only app, whose stanza depends on lib 2.0.0, so lib can reach a
            // later pool only through dependency resolution.
            string feed = nipkg.Feed("source", PackageManagerFixture.Package("app", "1.2.0", "lib"), PackageManagerFixture.Package("lib", "2.0.0"));
            using (var deployment = new PackageDeployment("Suite", "", new DynamicProduct("App", "The app", "1", new FeedPackageSource(new PackageId("app"), feed)) { Preselect = true }))
            {
                await deployment.Export(nipkg.Output, null, CancellationToken.None);
                string installer = Path.Combine(nipkg.Output, "Install.exe");
                // Assert.Single requires exactly one product back, and IsType requires it to come
                // back as a DynamicProduct rather than another product type.
                var product = Assert.IsType<DynamicProduct>(Assert.Single(await deployment.GetDeployableProductsFromInstaller(installer, CancellationToken.None)));
                Assert.Equal(new[] { "App", "The app", "1", "app", "1.2.0" }, new[] { product.ProductDefinition.Name, product.ProductDefinition.ShortDescription,
                    product.ProductDefinition.MajorVersion, product.ProductDefinition.PackageName, product.ProductDefinition.PackageVersion });
                // Preselect, set to true when the product was built, has to survive the export and
                // read-back.
                Assert.True(product.Preselect);
                Assert.Equal("App", MediaSuiteReader.ReadSuite(Path.Combine(nipkg.Output, "bin", "suite.dat"), null).SuiteContents.Single().Name);

                // The product reads its packages out of the installer's own feed.
                string again = Path.Combine(nipkg.Root, "again");
                // The recovered product is the only input here, so the packages at 42 and 43 must
                // come from what the first export wrote.
                using (var reexport = new PackageDeployment("Again", "", product))
                {
                    await reexport.Export(again, null, CancellationToken.None);
                }
                Assert.Equal(new[] { "app", "lib" }, MediaSuiteReader.ReadSuite(Path.Combine(again, "bin", "suite.dat"), null).SuiteContents.Single().Packages.Select(p => p.PackageName).OrderBy(n => n));
                // The expected name follows the name_version_architecture.nipkg pattern that
                // PackageManagerFixture.FileName builds.
                Assert.True(File.Exists(Path.Combine(again, "pool", "lib_2.0.0_windows_x64.nipkg")));

                // The installer's folder, as a pre-installer directory, holds the same product.
                Assert.Equal("App", Assert.Single(await deployment.GetDeployableProductsFromInstaller(nipkg.Output, CancellationToken.None)).ProductDefinition.Name);

                using (var cancellation = new CancellationTokenSource())
                {
                    // The token is cancelled before the call, and the expected outcome is an empty
                    // result rather than a thrown cancellation.
                    cancellation.Cancel();
                    Assert.Empty(await deployment.GetDeployableProductsFromInstaller(installer, cancellation.Token));
                }

                await Assert.ThrowsAsync<InvalidInstallerException>(() => deployment.GetDeployableProductsFromInstaller(Path.Combine(nipkg.Root, "missing.exe"), CancellationToken.None));

                string suiteFile = Path.Combine(nipkg.Output, "bin", "suite.dat");
                // Replace changes nothing if the exact text is absent, so the expected exception
                // at 58 relies on the exported suite.dat containing that schema version text
                // verbatim.
                File.WriteAllText(suiteFile, File.ReadAllText(suiteFile).Replace("\"SchemaVersion\":\"20.7.0\"", "\"SchemaVersion\":\"99.0\""));
                await Assert.ThrowsAsync<IncompatibleInstallerVersionException>(() => deployment.GetDeployableProductsFromInstaller(installer, CancellationToken.None));
            }
        }
    }
}
