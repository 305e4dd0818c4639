/*
 * Recognizes an offline installer by finding bin/suite.dat beside the installer and reading its
 * schema version from the JSON. The file must parse, and a version above the highest supported one
 * raises an exception rather than a plain rejection. GetProductsListAsync then reads the same
 * suite file and turns each product entry into a DynamicProduct, whose feeds point into the suite
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Store;
namespace NationalInstruments.PackageManagement.Deployment
{
    internal class OfflineInstallerMetadata : IInstallerMetadata
    {
        static readonly string SuiteFileRelativePath = Path.Combine("bin", "suite.dat");
        static readonly string InstallExecutableRelativePath = Path.Combine("bin", "Install.exe");

        public OfflineInstallerMetadata(string installerPath, Version schemaVersion)
        {
            InstallerPath = installerPath;
            SchemaVersion = schemaVersion;
        }

        public string InstallerPath { get; }

        public Version SchemaVersion { get; }

        /// <summary>
        /// Returns null when no valid suite file is found. It can throw
        /// IncompatibleInstallerVersionException when the schema version is too new.
        /// </summary>
        public static OfflineInstallerMetadata GetMetadata(string installerPath, PackageManager packageManager)
        {
            Version schemaVersion;
            if (IsValidOfflineInstaller(installerPath, packageManager, out schemaVersion))
            {
                return new OfflineInstallerMetadata(installerPath, schemaVersion);
            }
            return null;
        }

        static bool IsValidOfflineInstaller(string installerPath, PackageManager packageManager, out Version schemaVersion)
        {
            // installerPath can be a directory or a file inside one, so "dir" and
            // "dir/Install.exe" both resolve to "dir/bin/suite.dat".
            var suiteFile = Path.Combine(Directory.Exists(installerPath) ? installerPath : Path.GetDirectoryName(installerPath), SuiteFileRelativePath);
            if (IsValidSuiteFile(suiteFile, out schemaVersion))
            {
                // A suite with no schema version is accepted, since a null version skips the
                // comparison.
                if (schemaVersion != null && schemaVersion > DeploymentConstants.HighestSupportedInstallerSchemaVersion)
                    throw new IncompatibleInstallerVersionException(schemaVersion.ToString(), packageManager);
                return true;
            }
            return false;
        }

        static bool IsValidSuiteFile(string suiteFile, out Version schemaVersion)
        {
            schemaVersion = null;
            if (!File.Exists(suiteFile))
            {
                return false;
            }
            // Any failure counts as invalid and returns false: an unreadable file, malformed JSON,
            // or a SchemaVersion string that Version cannot parse.
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(MediaSuiteDefinition));
                MediaSuiteDefinition suiteDefinition;
                using (var stream = File.OpenRead(suiteFile))
                {
                    // The as-cast yields null for any other result type, and that null is also
                    // treated as invalid.
                    suiteDefinition = serializer.ReadObject(stream) as MediaSuiteDefinition;
                }
                if (suiteDefinition != null)
                {
                    schemaVersion = string.IsNullOrEmpty(suiteDefinition.SchemaVersion)
                                        ? null
                                        : new Version(suiteDefinition.SchemaVersion);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public async Task<IEnumerable<DeployableProduct>> GetProductsListAsync(PackageManager packageManager, StoreApi unused, CancellationToken cancellationToken)
        {
            var suiteFile = Path.Combine(Directory.Exists(InstallerPath) ? InstallerPath : Path.GetDirectoryName(InstallerPath), SuiteFileRelativePath);
            var dynamicContent = await Task.Run(
                () =>
                {
                    var suite = MediaSuiteReader.ReadSuite(suiteFile, packageManager);
                    // Select is deferred, so CreateDynamicProduct runs when the caller enumerates
                    // the result, not inside Task.Run.
                    return suite.SuiteContents.Select(content => CreateDynamicProduct(Path.GetDirectoryName(suiteFile), content));
                }, cancellationToken
            );
            return dynamicContent;
        }

        static DynamicProduct CreateDynamicProduct(string suiteDirectory, MediaProductDefinition content)
        {
            var source = new FeedPackageSource(
                new PackageId(content.PackageName, content.PackageVersion, content.Architecture),
                content.Feeds.Select(feed => Path.Combine(suiteDirectory, feed.Path))
            );
            return new DynamicProduct(content.Name, content.ShortDescription, content.MajorVersion, source) { Preselect = content.Preselect };
        }
    }
}
