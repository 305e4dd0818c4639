/*
 * Builds a one-product deployment from a package in a feed folder and exports it to the output
 * folder, printing progress and each exported package or license. It then reads the products back
 * from the output folder's Install.exe. Each task is awaited by blocking on GetResult, so Main
 * returns only after export and read-back finish, and their failures surface there as exceptions.
 */
using System;
using System.IO;
using System.Threading;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Deployment;

namespace DeploymentExample
{
    // Exports a product of a package that a feed holds into an installer folder, then reads the products back from it.
    // Usage: DeploymentExample.exe <feed folder> <package name> <output folder>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: DeploymentExample.exe <feed folder> <package name> <output folder>");
                // Exit code 2 marks wrong usage; 0 is reached only when both the export and the
                // read-back complete.
                return 2;
            }

            // Feed and output are made absolute, so the product description and the installer path
            // name the same folders whatever the working directory is.
            string feed = Path.GetFullPath(args[0]), packageName = args[1], output = Path.GetFullPath(args[2]);
            var product = new DynamicProduct(packageName, "Exported from " + feed, "1", new FeedPackageSource(new PackageId(packageName), feed));
            using (var deployment = new PackageDeployment("Example suite", "Packages of " + feed, product))
            {
                deployment.PackageExported += (sender, e) => Console.WriteLine("Exported {0} {1} to {2}", e.ExportedPackage.PackageName, e.ExportedPackage.Version, e.ExportedPackagePath);
                deployment.EulaExported += (sender, e) => Console.WriteLine("Exported the license {0}", e.ExportedPackage.PackageName);
                // The P0 format multiplies by 100, so Percentage is a fraction: 0.25 prints " 25%"
                // right-aligned in four characters before the text.
                var progress = new SynchronousProgress<ExportProgress>(p => Console.WriteLine("{0,4:P0} {1}", p.Percentage, p.Text));
                deployment.Export(output, progress, CancellationToken.None).GetAwaiter().GetResult();

                Console.WriteLine("Products of {0}:", Path.Combine(output, "Install.exe"));
                foreach (var read in deployment.GetDeployableProductsFromInstaller(Path.Combine(output, "Install.exe"), CancellationToken.None).GetAwaiter().GetResult())
                {
                    var definition = read.ProductDefinition;
                    Console.WriteLine("  {0} ({1}): {2} {3}", definition.Name, definition.ShortDescription, definition.PackageName, definition.PackageVersion);
                }
            }
            return 0;
        }
    }
}
