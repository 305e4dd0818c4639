using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// A way to find a package for an export: its file, or the feeds that hold it.
    /// </summary>
    public interface IPackageLocatorStrategy
    {
        /// <summary>
        /// Hooks at the start and end of fetching packages. A strategy with nothing to do returns a
        /// completed task.
        /// </summary>
        Task OnGetPackagesStarted(DeploymentExportInformation exportInfo);

        Task OnGetPackagesEnded(DeploymentExportInformation exportInfo);

        /// <summary>Puts the package's file into outputPath and returns its path.</summary>
        Task<string> GetPackage(PackageMetadata packageMetadata, string outputPath, DeploymentExportInformation exportInfo);

        /// <summary>Returns the feeds that hold the package.</summary>
        Task<List<MediaFeedDefinition>> GetFeeds(PackageMetadata packageMetadata, IFeedLocatorInformation feedLocatorInfo);

        /// <summary>Returns the feeds that hold the package.</summary>
        Task<List<MediaFeedDefinition>> GetFeeds(PackageId packageId, IFeedLocatorInformation feedLocatorInfo);
    }
}
