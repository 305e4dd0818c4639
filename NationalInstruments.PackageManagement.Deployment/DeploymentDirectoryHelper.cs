using Microsoft.Win32;
using NationalInstruments.PackageManagement.Core;
using System;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Helper class for methods related to the deployment directory.
    /// </summary>
    internal static class DeploymentDirectoryHelper
    {
        private const string NipkgRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\National Instruments\NI Package Manager\CurrentVersion";
        private const string DeploymentSupportKeyName = "DeploymentSupport";

        /// <summary>
        /// Get the directory where third party package managers should place deployment files
        ///  needed for their system.
        /// </summary>
        /// <param name="packageManager">PackageManager object to use when generating an Exception</param>
        /// <returns>Path to the deployment files </returns>
        /// <exception cref="NIPkgException">If the requested path is not found</exception>
        public static string GetDeploymentSupportDirectory(PackageManager packageManager)
        {
            var directoryPath = GetPackageManagerRegistryValue(DeploymentSupportKeyName);

            // A missing registry key and an empty or absent value both arrive here as an empty
            // string. Neither case returns a blank path; both throw.
            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new NIPkgException(NIPkgResult.NIPKG_DIRECTORY_NOT_FOUND, packageManager);
            }

            return directoryPath;
        }

        private static string GetPackageManagerRegistryValue(string valueName)
        {
            // Registry.GetValue returns the supplied default when the value name is absent, but
            // null when the key itself is absent. The cast fails if the value is stored as a
            // non-string type.
            string returnValue = (string)Registry.GetValue(NipkgRegistryKey, valueName, string.Empty);

            // Turns the null from a missing key into an empty string, so callers test only for
            // empty.
            return returnValue ?? string.Empty;
        }
    }
}
