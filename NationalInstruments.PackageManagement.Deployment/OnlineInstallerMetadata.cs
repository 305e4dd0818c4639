/*
 * Reads an installer executable's embedded online-install XML resource to get a schema version and
 * a store installer GUID, and turns that GUID into deployable products from the store. GetMetadata
 * builds the object when the resource yields a GUID, throws when the exe instead looks like an
 * older online installer, and otherwise returns null. GetProductsListAsync then searches the store
 * for the GUID, fetches each hit in detail, and keeps items whose installers carry that exact
 * GUID. DynamicProductCreator expands each kept suite into one product per suite content, and each
 * non-suite into at most one product built from its highest update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using JetBrains.Annotations;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Store;
using NationalInstruments.PackageManagement.Store.Models;

namespace NationalInstruments.PackageManagement.Deployment
{
    internal class OnlineInstallerMetadata : IInstallerMetadata
    {
        public OnlineInstallerMetadata(string installerPath, Version schemaVersion, string storeInstallerGuid)
        {
            InstallerPath = installerPath;
            SchemaVersion = schemaVersion;
            StoreInstallerGuid = storeInstallerGuid;
        }

        public string InstallerPath { get; }

        public Version SchemaVersion { get; }

        public string StoreInstallerGuid { get; }

        [CanBeNull]
        public static OnlineInstallerMetadata GetMetadata(string installerPath, PackageManager packageManager)
        {
            // The online resource is tried first, so an exe carrying both kinds of resources
            // counts as online; an incompatible schema version throws here before the deprecated
            // check runs.
            if (TryGetOnlineInstallerInfo(installerPath, packageManager, out var schemaVersion, out var storeInstallerGuid))
            {
                return new OnlineInstallerMetadata(installerPath, schemaVersion, storeInstallerGuid);
            }

            if (IsDeprecatedOnlineInstaller(installerPath))
            {
                throw new DeprecatedInstallerException(installerPath, packageManager);
            }

            return null;
        }

        /// <summary>
        /// Extracts the online installer resource from the provided exe path as byte[] content.
        /// Returns true if the online installer resource is successfully extracted.
        /// Populates schemaVersion and storeInstallerGuid from the extracted resource.
        /// </summary>
        private static bool TryGetOnlineInstallerInfo(string installerPath, PackageManager packageManager, out Version schemaVersion, out string storeInstallerGuid)
        {
            schemaVersion = null;
            storeInstallerGuid = null;

            // A null or empty path returns false without reading the file, as does an exe lacking
            // the NIPKG_ONLINE_INSTALL resource named "#10".
            if (string.IsNullOrEmpty(installerPath) || !ExeResourceHelper.TryGetResourceFromExe(installerPath, "NIPKG_ONLINE_INSTALL", "#10", out var info))
            {
                return false;
            }

            using (var stream = new MemoryStream(info))
            {
                var document = new XmlDocument();
                document.Load(stream);

                // Matches only a root element named nipkgOnlineInstall, since the path is
                // evaluated from the document node.
                var installNode = document.SelectSingleNode("nipkgOnlineInstall");
                var schemaVersionString = installNode?.Attributes["schemaVersion"]?.Value;
                schemaVersion = new Version(schemaVersionString);
                // Version compares numerically by component, so "1.10" counts as higher than
                // "1.9"; an unsupported version throws rather than returning false, and the
                // exception reaches GetMetadata's caller.
                if (schemaVersion > DeploymentConstants.HighestSupportedInstallerSchemaVersion)
                {
                    throw new IncompatibleInstallerVersionException(schemaVersion.ToString(), packageManager);
                }

                var downloadItem = installNode?.SelectSingleNode("downloadItem");
                storeInstallerGuid = downloadItem?.Attributes["id"]?.Value;
                // True only when downloadItem has a non-empty id; schemaVersion stays set on
                // false, but GetMetadata discards it.
                return !string.IsNullOrEmpty(storeInstallerGuid);
            }
        }

        /// <summary>
        /// Returns true if the provided exe has CABINET and RUNPROGRAM resources, and RUNPROGRAM is for PreInstall.exe.
        /// These assumptions determine that we are most likely working with a 20.1 online installer as supplied by webservices.
        /// Alternatively, online installers built using this Deployment library also meet these assumptions.
        /// </summary>
        public static bool IsDeprecatedOnlineInstaller(string installerPath)
        {
            // Short-circuits, so RUNPROGRAM is only read when CABINET exists; its bytes are
            // decoded as UTF-8 and matched by case-sensitive substring, so any text mentioning
            // PreInstall.exe qualifies.
            return !string.IsNullOrEmpty(installerPath) &&
                ExeResourceHelper.TryGetResourceFromExe(installerPath, "CABINET", "#10", out _) &&
                ExeResourceHelper.TryGetResourceFromExe(installerPath, "RUNPROGRAM", "#10", out var runProgram) &&
                System.Text.Encoding.UTF8.GetString(runProgram).Contains("PreInstall.exe");
        }

        /// <summary>
        /// The PackageManager argument is ignored; only StoreInstallerGuid, set at construction,
        /// drives the lookup.
        /// </summary>
        public async Task<IEnumerable<DeployableProduct>> GetProductsListAsync(PackageManager unused, StoreApi store, System.Threading.CancellationToken cancellationToken)
        {
            var deployableProducts = new List<DeployableProduct>();

            var storeItems = await GetStoreItems(store, StoreInstallerGuid, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var item in storeItems)
            {
                if (item.IsSuite)
                {
                    deployableProducts.AddRange(DynamicProductCreator.CreateForSuite(item, StoreInstallerGuid));
                }
                else
                {
                    var product = DynamicProductCreator.CreateForNonSuite(item, StoreInstallerGuid);
                    // Non-suite items without updates yield null and are skipped, so an item may
                    // contribute nothing.
                    if (product != null)
                    {
                        deployableProducts.Add(product);
                    }
                }
            }

            return deployableProducts;
        }

        private async Task<List<StoreItem>> GetStoreItems(StoreApi store, string storeInstallerGuid, System.Threading.CancellationToken cancellationToken)
        {
            // The GUID is trimmed and wrapped in wildcards, e.g. " abc " becomes "*abc*", so the
            // search is broad and each hit is re-checked by exact equality below.
            var queryParams = new StoreParameters
            {
                SearchParameters = new StoreParameters.StoreSearchParameters(),
                Query = string.Format(System.Globalization.CultureInfo.InvariantCulture, "*{0}*", storeInstallerGuid.Trim())
            };

            var response = await store.GetItemsAsync(queryParams);
            cancellationToken.ThrowIfCancellationRequested();
            var storeItems = new List<StoreItem>();

            // One GetItemAsync call per search hit, awaited in sequence; the token is checked
            // between calls but not passed to the store.
            foreach (var result in response.Results)
            {
                // Repetitive, but need to query for each item to get down the rabbit hole of data.
                // Then need to check each item for the installer ID.
                var detailedItem = await store.GetItemAsync(new StoreParameters { ItemId = result.Id });
                cancellationToken.ThrowIfCancellationRequested();
                // Null when the item has no DownloadItems, which the == true test treats as no
                // match.
                var matchesInstallerGuid = detailedItem.DownloadItems?.Any(item => item.Installers.Any(installer => installer.Guid == storeInstallerGuid));
                if (matchesInstallerGuid == true)
                {
                    storeItems.Add(detailedItem);
                }
            }

            return storeItems;
        }

        /// <summary>
        /// In charge of generating a collection of dynamic products.
        /// Extracted static methods due to lack of state.
        /// </summary>
        private static class DynamicProductCreator
        {
            /// <summary>
            /// First throws if no installer matches, which GetStoreItems' filter rules out;
            /// Distinct drops duplicates by DynamicProduct's equality.
            /// </summary>
            public static IEnumerable<DynamicProduct> CreateForSuite(StoreItem storeItem, string storeInstallerGuid)
            {
                return storeItem.DownloadItems
                    .SelectMany(item => item.Installers)
                    .First(installer => installer.Guid == storeInstallerGuid)
                    .SuiteContents
                    .Select(CreateDynamicProduct)
                    .Distinct();
            }

            public static DynamicProduct CreateForNonSuite(StoreItem storeItem, string storeInstallerGuid)
            {
                // Picks the first download item holding the GUID, then the matching installer
                // inside it, so a GUID repeated across download items resolves to the earliest.
                var storeInstaller = storeItem.DownloadItems
                   .First(item => item.Installers.Any(installer => installer.Guid == storeInstallerGuid))
                   .Installers
                   .First(installer => installer.Guid == storeInstallerGuid);

                var latestUpdate = GetLatestUpdate(storeInstaller.Updates);
                if (latestUpdate == null)
                {
                    return null;
                }

                // The package comes from the latest update while the feeds come from the
                // installer's repository paths.
                var deploymentSource = new FeedPackageSource(
                    new PackageId(latestUpdate.PackageName, latestUpdate.PackageVersion, latestUpdate.Architecture),
                    storeInstaller.Repositories.Select(repo => repo.Path));

                return new DynamicProduct(storeItem.Name, storeItem.ShortDescription, latestUpdate.UpdateVersion, deploymentSource);
            }

            private static DynamicProduct CreateDynamicProduct(StoreItemSuiteContent content)
            {
                var deploymentSource = new FeedPackageSource(
                        new PackageId(content.PackageName, content.PackageVersion, content.Architecture),
                        content.Feeds.Select(feed => feed.Path));
                return new DynamicProduct(content.Name, content.ShortDescription, content.DownloadItemVersion, deploymentSource)
                {
                    Preselect = content.Preselected
                };
            }

            private static StoreItemUpdate GetLatestUpdate(List<StoreItemUpdate> updates)
            {
                if (updates == null)
                {
                    return null;
                }

                // Sorting a copy leaves the store item's list untouched; ascending by parsed
                // Version puts the highest last, e.g. "1.10" beats "1.2" where string order would
                // not, and an empty list yields null.
                var orderedUpdates = new List<StoreItemUpdate>(updates);
                orderedUpdates.Sort((x, y) =>
                {
                    var firstVersion = new Version(x.UpdateVersion);
                    var secondVersion = new Version(y.UpdateVersion);
                    return firstVersion.CompareTo(secondVersion);
                });
                var latestUpdate = orderedUpdates.LastOrDefault();
                return latestUpdate;
            }
        }
    }
}
