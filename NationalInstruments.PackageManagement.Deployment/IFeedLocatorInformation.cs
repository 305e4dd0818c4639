using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Store;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// What a package locator strategy needs to know of an export to find the feeds of a package.
    /// </summary>
    public interface IFeedLocatorInformation
    {
        PackageManager PackageManager { get; }

        StoreApi StoreApi { get; }

        /// <summary>
        /// When true, locators do not search the store.
        /// </summary>
        bool SkipStoreSearch { get; }

        bool IsNIConnectivityEnabled { get; }

        /// <summary>
        /// Returns a feed name built from the base name that is not yet used in this export.
        /// </summary>
        string GenerateUniqueFeedName(string baseFeedName);
    }
}
