using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Options to customize the deployment of a <see cref="PackageDeployment"/>.
    /// </summary>
    public class PackageDeploymentOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageDeploymentOptions"/> class.
        /// </summary>
        /// <param name="partialPackageManagerPackages">Flag to indicate whether only packages needed by the
        /// deployed products should be exported as package manager packages.</param>
        /// <param name="storeApiConfiguration">Configuration for the store API.</param>
        /// <param name="fileExporter">The file export strategy to use when deploying common products</param>
        public PackageDeploymentOptions(
            bool partialPackageManagerPackages = false,
            StoreApiConfiguration storeApiConfiguration = null,
            IFileExportingStrategy fileExporter = null)
        {
            // True exports only the packages of deployable products; the default false exports
            // packages for all products.
            PackageManagerPackagesOutputType = partialPackageManagerPackages
                ? SourceOutputType.DeployableProducts
                : SourceOutputType.AllProducts;
            StoreApiConfiguration = storeApiConfiguration;
            // A null strategy falls back to InstalledFilesExporter, so FileExporter is never null
            // right after construction.
            FileExporter = fileExporter ?? new InstalledFilesExporter();
            // The .NET Framework package is included unless a caller opts out through the setter.
            // DownloadCacheDirectory is left null here.
            ExcludeDotNetFrameworkPackage = false;
        }

        /// <summary>
        /// Gets or sets the output type of the package manager packages that will be exported for the
        /// deployed products.
        /// </summary>
        public SourceOutputType PackageManagerPackagesOutputType { get; set; }

        /// <summary>
        /// Gets or sets the file export strategy to use when deploying common products
        /// </summary>
        public IFileExportingStrategy FileExporter { get; set; }

        /// <summary>
        /// Gets or sets the configuration used to initialize the internal use of store API.
        /// </summary>
        /// <remarks>
        /// Please note that a valid product key needs to be provided in a product definition
        /// for the store API to be initialized and used.
        /// </remarks>
        public StoreApiConfiguration StoreApiConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the directory where Package Manager is going to look
        /// for package cache files.
        /// </summary>
        public string DownloadCacheDirectory { get; set; }

        /// <summary>
        /// Gets or sets whether the .NET Framework package should be excluded from the deployment.
        /// </summary>
        public bool ExcludeDotNetFrameworkPackage { get; set; }
    }
}
