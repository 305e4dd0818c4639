using NationalInstruments.PackageManagement.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// This strategy uses the packages passed in manually by the user to perform the export.
    /// </summary>
    public class PackageFromInlineStrategy : IPackageLocatorStrategy
    {
        /// <summary>
        /// The package to get
        /// </summary>
        private PackageId _package;

        /// <summary>
        /// The path where the package lives
        /// </summary>
        private string _packagePath;

        /// <summary>
        /// Ctor
        /// </summary>
        public PackageFromInlineStrategy(PackageId package, string packagePath)
        {
            _package = package;
            _packagePath = packagePath;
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

        public async Task<string> GetPackage(PackageMetadata packageMetadata, string outputPath, DeploymentExportInformation exportInfo)
        {
            string destinationFileName = string.Empty;
            try
            {
                string fileName = Path.GetFileName(_packagePath);
                // GetFileName yields null or empty when _packagePath is null, empty or ends in a
                // directory separator. The exception thrown here is wrapped by the general catch.
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new DeploymentFilenameNotFoundForPackageException(packageMetadata, exportInfo.PackageManager);
                }

                destinationFileName = Path.Combine(outputPath, fileName);

                // Only if the package passed in is the same as the package path, we copy the package
                if (packageMetadata.PackageName == _package.PackageName
                && packageMetadata.Version == _package.Version
                && packageMetadata.Architecture == _package.Architecture)
                {
                    // The task.run is required to introduce asynchrony.
                    await Task.Run(() =>
                    {
                        // An existing file at the destination is kept as it is. Overwrite only
                        // matters if the file appears between the check and the copy.
                        if (!File.Exists(destinationFileName))
                        {
                            File.Copy(_packagePath, destinationFileName, overwrite: true);
                        }
                    });
                }
                else
                {
                    // A request for any package other than the one given to the constructor fails
                    // here, so the exporter falls through to its next strategy.
                    throw new PackageFromInlineException(_packagePath, exportInfo.PackageManager);
                }
            }
            catch (IOException ex)
            {
                long hr = ex.HResult & 0x0000FFFF;
                // Same low-16-bit check as in the download cache strategy: 32 and 33 are sharing
                // and lock violations. On them the already combined destinationFileName is still
                // returned.
                if (hr == 32 || hr == 33)
                {
                    // Sharing and lock violations are ignored.
                }
                else
                {
                    throw new PackageFromInlineException(_packagePath, exportInfo.PackageManager, ex);
                }
            }
            catch (PackageFromInlineException)
            {
                // Kept ahead of the general catch so the mismatch above is not wrapped twice.
                throw;
            }
            catch (Exception ex)
            {
                throw new PackageFromInlineException(_packagePath, exportInfo.PackageManager, ex);
            }
            return destinationFileName;
        }

        /// <summary>
        /// When doing an export for a specific set of packages and dependencies with PackageDownloadStrategy.PackagesInline, 
        /// the exporter iterates through each package and ignores the "feeds" returned from this function.
        /// </summary>
        public Task<List<MediaFeedDefinition>> GetFeeds(PackageMetadata packageMetadata, IFeedLocatorInformation feedLocatorInfo)
        {
            return ThrowFeedException(packageMetadata.PackageName, packageMetadata.Version, feedLocatorInfo.PackageManager);
        }

        /// <summary>
        /// When doing an export for a specific set of packages and dependencies with PackageDownloadStrategy.PackagesInline, 
        /// the exporter iterates through each package and ignores the "feeds" returned from this function.
        /// </summary>
        public Task<List<MediaFeedDefinition>> GetFeeds(PackageId packageId, IFeedLocatorInformation feedLocatorInfo)
        {
            return ThrowFeedException(packageId.PackageName, packageId.Version, feedLocatorInfo.PackageManager);
        }

        private Task<List<MediaFeedDefinition>> ThrowFeedException(string packageName, string packageVersion, PackageManager packageManager)
        {
            var inner = new NIPkgException(NIPkgResult.NIPkg_E_OnlyPackagesExportErrorCode, packageManager, new string[]
            {
                packageName,
                packageVersion
            });
            // Unlike the download cache strategy, this feed error also carries the inline package
            // path.
            var e = new PackageFromInlineException(_packagePath, packageManager, new System.Exception[]
            {
                inner
            });
            return Task.FromException<List<MediaFeedDefinition>>(e);
        }
        #endregion
    }
}
