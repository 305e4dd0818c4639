using Microsoft.Win32;
using NationalInstruments.PackageManagement.Core;
using System;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Helper class for methods related to the download cache.
    /// </summary>
    public static class DownloadCacheHelpers
    {
        private const string _registryKeyName = @"HKEY_LOCAL_MACHINE\Software\National Instruments\Common\Installer";
        private const string _niDataDirectoryKey = "NIPUBAPPDATADIR";

        /// <summary>
        /// Get the data cache directory. If one is not provided through the options, use default one.
        /// </summary>
        /// <param name="exportInfo">Information needed by the SUT</param>
        /// <returns>The directory of the download cache</returns>
        public static string GetDownloadCacheDirectory(DeploymentExportInformation exportInfo)
        {
            // A directory given in the options wins. Null Options falls through to the registry
            // default.
            if (!string.IsNullOrEmpty(exportInfo.Options?.DownloadCacheDirectory))
            {
                return exportInfo.Options.DownloadCacheDirectory;
            }

            // A missing key or value becomes an empty string, which yields the relative path NI
            // Package Manager\Downloads. With a value of D:\Data, the result is D:\Data\NI Package
            // Manager\Downloads.
            return System.IO.Path.Combine(
                (string)Registry.GetValue(_registryKeyName, _niDataDirectoryKey, string.Empty) ?? string.Empty,
                "NI Package Manager",
                "Downloads"
            );
        }

        /// <summary>
        /// Add the package to the local data cache
        /// </summary>
        /// <param name="packagePath">Package to add</param>
        /// <param name="exportInfo">Download cache information</param>
        public static void CopyPackageToDownloadCache(string packagePath, DeploymentExportInformation exportInfo)
        {
            // This method is in try/catch block because any idea we have at this time to update the data cache may change
            // in the future.
            try
            {
                // Add the package to the data cache
                if (!string.IsNullOrEmpty(packagePath))
                {
                    // Add package filename to the download cache
                    var packageFilename = System.IO.Path.GetFileName(packagePath);
                    // Uses exportInfo.DownloadCacheDirectory as given. A file of the same name
                    // already in the cache is replaced, and every failure is swallowed, so callers
                    // never learn whether the copy happened.
                    var filenameAndPath = System.IO.Path.Combine(exportInfo.DownloadCacheDirectory, packageFilename);

                    // Ensure the Downloads directory is there by creating it if required
                    if (!System.IO.Directory.Exists(exportInfo.DownloadCacheDirectory))
                    {
                        System.IO.Directory.CreateDirectory(exportInfo.DownloadCacheDirectory);
                    }

                    // Copy the package in the Downloads folder
                    System.IO.File.Copy(packagePath, filenameAndPath, true);
                }
            }
            catch (Exception)
            {
                // Swallow so that if the data cache thing ever changes, we don't break all deployments
            }
        }
    }
}
