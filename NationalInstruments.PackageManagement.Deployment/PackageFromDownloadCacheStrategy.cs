using NationalInstruments.PackageManagement.Core;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// This strategy copies the packages in the download cache to perform the export where the package is available.
    /// The package might not be in the download cache directory by the package file name, we need to try the usual filename convention to find packages.
    /// </summary>
    public class PackageFromDownloadCacheStrategy : IPackageLocatorStrategy
    {
        #region Package Locator Strategy
        /// <summary>
        /// No per-export setup or cleanup is needed, so both hooks complete immediately.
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
            string fileName = Path.GetFileName(packageMetadata.Filename) ?? packageMetadata.Filename;
            string destinationFileName = Path.Combine(outputPath, fileName);
            try
            {
                string packagePathInDownloadCache = Path.Combine(exportInfo.DownloadCacheDirectory, fileName);
                if (!File.Exists(packagePathInDownloadCache))
                {
                    // Fallback name built from the metadata. For example, name foo, version 1.2.3,
                    // architecture x64 and a Filename ending in .nipkg give foo_1.2.3_x64.nipkg.
                    fileName = GetPackageFilenameWithVersionAndArchitecture(packageMetadata);
                    packagePathInDownloadCache = Path.Combine(exportInfo.DownloadCacheDirectory, fileName);
                    if (!File.Exists(packagePathInDownloadCache))
                    {
                        // This lands in the general catch below and reaches the caller wrapped in
                        // PackageFromDownloadCacheException.
                        throw new NIPkgException(NIPkgResult.NIPkg_E_PackageLocatorPackageNotFoundInDownloadCacheErrorCode, exportInfo.PackageManager);
                    }
                }

                // Validation runs before the copy, so a cache file whose contents describe a
                // different package never reaches outputPath.
                await ValidatePackageInDownloadCacheAsync(packageMetadata, packagePathInDownloadCache, exportInfo.PackageManager);
                File.Copy(packagePathInDownloadCache, destinationFileName, overwrite: true);
            }
            catch (IOException ex)
            {
                // Win32 errors surface as HResults of the form 0x8007xxxx, so the low 16 bits hold
                // the Win32 code. For example, 0x80070020 & 0xFFFF = 32, a sharing violation, and
                // 33 is a lock violation.
                long hr = ex.HResult & 0x0000FFFF;
                // On these two codes execution falls through to the return, and the caller still
                // receives destinationFileName.
                if (hr == 32 || hr == 33)
                {
                    // Sharing and lock violations are ignored.
                }
                else
                {
                    // Annoyingly, there is not standard dot net exception type for an IOException
                    // that means the file was not found or this process does not have access to copy it.
                    // See: https://docs.microsoft.com/en-us/dotnet/standard/io/handling-io-errors
                    throw new PackageFromDownloadCacheException(exportInfo.PackageManager, ex);
                }
            }
            catch (PackageFromDownloadCacheException)
            {
                // Must stay ahead of the general catch so the validation failure is rethrown as it
                // is instead of being wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                throw new PackageFromDownloadCacheException(exportInfo.PackageManager, ex);
            }
            return destinationFileName;
        }

        private string GetPackageFilenameWithVersionAndArchitecture(PackageMetadata package)
        {
            string extension = Path.GetExtension(package.Filename);
            return $"{package.PackageName}_{package.Version}_{package.Architecture}{extension}";
        }

        /// <summary>
        /// Throws if asynchronously getting the package metadata from the file fails, or a PackageFromDownloadCacheException if
        /// the package located in the packagePath does not equal the expected package.
        /// </summary>
        private async Task ValidatePackageInDownloadCacheAsync(PackageMetadata expectedPackage, string packagePath, PackageManager packageManager)
        {
            var actualPackage = await PackageManagerHelper.GetPackageMetadataFromFileAsync(packagePath, packageManager);
            if (expectedPackage.PackageName != actualPackage.PackageName
                || expectedPackage.Version != actualPackage.Version
                || expectedPackage.Architecture != actualPackage.Architecture)
            {
                throw new PackageFromDownloadCacheException(packageManager);
            }
        }

        /// <summary>
        /// When doing an export for a specific set of packages and dependencies, 
        /// the exporter iterates through each package and ignores the "feeds" returned from this function.
        /// </summary>
        public Task<List<MediaFeedDefinition>> GetFeeds(PackageMetadata packageMetadata, IFeedLocatorInformation feedLocatorInfo)
        {
            return ThrowFeedException(packageMetadata.PackageName, packageMetadata.Version, feedLocatorInfo.PackageManager);
        }

        /// <summary>
        /// When doing an export for a specific set of packages and dependencies, 
        /// the exporter iterates through each package and ignores the "feeds" returned from this function.
        /// </summary>
        public Task<List<MediaFeedDefinition>> GetFeeds(PackageId packageId, IFeedLocatorInformation feedLocatorInfo)
        {
            return ThrowFeedException(packageId.PackageName, packageId.Version, feedLocatorInfo.PackageManager);
        }

        /// <summary>
        /// This strategy does not provide feeds, so the returned task always faults with a feed exception.
        /// </summary>
        private Task<List<MediaFeedDefinition>> ThrowFeedException(string packageName, string packageVersion, PackageManager packageManager)
        {
            var inner = new NIPkgException(NIPkgResult.NIPkg_E_OnlyPackagesExportErrorCode, packageManager, new string[]
            {
                packageName,
                packageVersion
            });
            var e = new PackageFromDownloadCacheException(packageManager, new System.Exception[]
            {
                inner
            });
            // Returns a faulted task rather than throwing synchronously, so callers awaiting
            // GetFeeds see the error through the await and can move on to the next strategy.
            return Task.FromException<List<MediaFeedDefinition>>(e);
        }
        #endregion
    }
}
