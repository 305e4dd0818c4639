/*
 * Copies the installer files and NI Package Manager's own packages out of the deployment-support
 * folder that Initialize looks up. Initialize must run before the other two methods, because they
 * build their paths from that folder. Each method reports its progress share after it finishes.
 */
using System.IO;
using System.Threading.Tasks;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Exports the installer files and NI Package Manager's own packages from NI Package Manager's deployment-support
    /// folder: its installer/ folder goes to the output's root (the installer beside bin/), and its feed
    /// ni-package-manager-packages holds NI Package Manager's packages.
    /// </summary>
    public class InstalledFilesExporter : IFileExportingStrategy
    {
        private string _deploymentSupportDirectory;

        public Task Initialize(DeploymentExportInformation exportInfo, double progressShare)
        {
            // The folder is stored for ExportCommonFiles and ExportPackageManagerPackages. Until
            // this runs, it is null.
            _deploymentSupportDirectory = DeploymentDirectoryHelper.GetDeploymentSupportDirectory(exportInfo.PackageManager);
            exportInfo.ReportOverallCumulativeProgress(progressShare, LocalizedStrings.DeploymentProgress_ExportingInstallerBinaries);
            return Task.CompletedTask;
        }

        public async Task ExportCommonFiles(DeploymentExportInformation exportInfo, double progressShare)
        {
            string installerDirectory = Path.Combine(_deploymentSupportDirectory, "installer");
            await Task.Run(() =>
            {
                foreach (string file in Directory.GetFiles(installerDirectory, "*", SearchOption.AllDirectories))
                {
                    // Cutting off the folder's length plus one separator keeps each file's
                    // relative path. For example, "D:\s\installer\bin\x.exe" under
                    // "D:\s\installer" becomes "bin\x.exe" in the output.
                    string target = Path.Combine(exportInfo.OutputDir, file.Substring(installerDirectory.Length + 1));
                    // Creates the file's subfolder in the output, which File.Copy does not do.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwriting lets an export go into an output folder that already holds these
                    // files.
                    File.Copy(file, target, true);
                }
            });
            exportInfo.ReportOverallCumulativeProgress(progressShare, LocalizedStrings.DeploymentProgress_ExportingInstallerBinaries);
        }

        public async Task ExportPackageManagerPackages(DeploymentExportInformation exportInfo, double progressShare)
        {
            exportInfo.ReportOverallProgress(LocalizedStrings.DeploymentProgress_ExportingPackageManagerPackages);
            // The product exports the packages named in the array from that feed. It gets no
            // progress reporter, so only the overall progress reports of this method show its
            // work.
            var product = new NIPMProduct(Path.Combine(_deploymentSupportDirectory, "ni-package-manager-packages"), new[] { "ni-package-manager" });
            await product.Export(exportInfo, null);
            exportInfo.ReportOverallCumulativeProgress(progressShare, LocalizedStrings.DeploymentProgress_ExportingPackageManagerPackages);
        }
    }
}
