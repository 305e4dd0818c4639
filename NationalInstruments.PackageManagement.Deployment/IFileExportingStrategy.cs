using System.Threading.Tasks;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Exports the files of an installer that do not come from its products. Each method reports the share of the
    /// overall progress that it is given.
    /// </summary>
    public interface IFileExportingStrategy
    {
        /// <summary>
        /// Runs before the other two methods, which may depend on what it sets up.
        /// InstalledFilesExporter, for example, finds its support directory here.
        /// </summary>
        Task Initialize(DeploymentExportInformation exportInfo, double progressShare);

        Task ExportCommonFiles(DeploymentExportInformation exportInfo, double progressShare);

        Task ExportPackageManagerPackages(DeploymentExportInformation exportInfo, double progressShare);
    }
}
