using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Store;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Class for offline deployments in which only system packages will be exported and installed
    /// on the deployed machine.
    /// </summary>
    public sealed class PackageDeployment : IDisposable
    {
        private bool _disposed;
        private readonly bool _shouldDisposePackageManager;
        private readonly PackageManager _packageManager;
        private readonly StoreApi _storeApi;
        private readonly List<DeployableProduct> _products;

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageDeployment"/> class.
        /// </summary>
        /// <param name="name">The name of the deployment.</param>
        /// <param name="shortDescription">The description of the deployment.</param>
        /// <param name="product">The product to deploy.</param>
        /// <param name="options">Options to customize the deployment process.</param>
        public PackageDeployment(
            string name,
            string shortDescription,
            DeployableProduct product,
            PackageDeploymentOptions options = null)
            : this(name, shortDescription, product, default(PackageManager), default(StoreApi), options)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageDeployment"/> class.
        /// </summary>
        /// <param name="name">The name of the deployment.</param>
        /// <param name="shortDescription">The description of the deployment.</param>
        /// <param name="product">The product to deploy.</param>
        /// <param name="storeApi">Instance of store API.</param>
        /// <param name="options">Options to customize the deployment process.</param>
        public PackageDeployment(
            string name,
            string shortDescription,
            DeployableProduct product,
            StoreApi storeApi,
            PackageDeploymentOptions options = null)
            : this(name, shortDescription, product, default(PackageManager), storeApi, options)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageDeployment"/> class.
        /// </summary>
        /// <param name="name">The name of the deployment.</param>
        /// <param name="shortDescription">The description of the deployment.</param>
        /// <param name="product">The product to deploy.</param>
        /// <param name="packageManager">Instance of package manager.</param>
        /// <param name="options">Options to customize the deployment process.</param>
        public PackageDeployment(
            string name,
            string shortDescription,
            DeployableProduct product,
            PackageManager packageManager,
            PackageDeploymentOptions options = null)
            : this(name, shortDescription, product, packageManager, default(StoreApi), options)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageDeployment"/> class without a defined
        /// product, name or description, i.e., suitable for fetching installer metadata.
        /// </summary>
        /// <param name="packageManager">Instance of package manager.</param>
        /// <param name="options">Options to customize the deployment process for fetching installer metadata.</param>
        public PackageDeployment(
            PackageManager packageManager = null,
            PackageDeploymentOptions options = null)
            : this(default(string), default(string), default(DeployableProduct), packageManager, default(StoreApi), options)
        {
        }

        /// <summary>
        /// Fixed name of the temporary feed registered during Export when the .NET Framework
        /// package is excluded. The finally block in Export removes it again.
        /// </summary>
        public string DeploymentFeedName { get; } = "ni-package-manager-packages-wine-b8cf4b11-d549-460b-85a4-288d05ecbdb4";

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageDeployment"/> class.
        /// </summary>
        /// <param name="name">The name of the deployment.</param>
        /// <param name="shortDescription">The description of the deployment.</param>
        /// <param name="product">The product to deploy.</param>
        /// <param name="packageManager">Instance of package manager.</param>
        /// <param name="storeApi">Instance of store API.</param>
        /// <param name="options">Options to customize the deployment process.</param>
        public PackageDeployment(
            string name,
            string shortDescription,
            DeployableProduct product,
            PackageManager packageManager,
            StoreApi storeApi,
            PackageDeploymentOptions options = null)
        {
            Name = name;
            ShortDescription = shortDescription;
            _products = new List<DeployableProduct>();
            if (product != null)
            {
                _products.Add(product);
            }

            // A manager created here is owned by this instance and is the only one Dispose
            // releases. A caller-supplied manager is left to the caller.
            if (packageManager is null)
            {
                packageManager = new PackageManager(null);
                packageManager.InitializeSession(
                    GetType().Assembly.GetName().Name,
                    GetType().Assembly.GetName().Version.ToString(),
                    null);
                _shouldDisposePackageManager = true;
            }
            else
            {
                _shouldDisposePackageManager = false;
            }

            _packageManager = packageManager;
            _storeApi = storeApi;
            Options = options ?? new PackageDeploymentOptions();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="PackageDeployment" /> class.
        /// </summary>
        ~PackageDeployment()
        {
            // Passes false, so the finalizer never disposes the owned manager; it only marks the
            // instance disposed.
            Dispose(false);
        }

        /// <summary>
        /// Fired when a proxy authentication event occurs.
        /// </summary>
        public event EventHandler<ProxyAuthenticationRequiredEventArgs> ProxyAuthenticationRequired;

        /// <summary>
        /// Fired every time a package has been exported.
        /// </summary>
        public event EventHandler<ExportedPackageEventArgs> PackageExported;

        /// <summary>
        /// Fired every time an EULA file has been exported.
        /// </summary>
        public event EventHandler<ExportedPackageEventArgs> EulaExported;

        /// <summary>
        /// Used only as the limit reported in DeploymentPathTooLongException.
        /// </summary>
        private static int MaxTotalPathLength => 260;

        /// <summary>
        /// Gets or sets the name of this deployment.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description of this deployment.
        /// </summary>
        public string ShortDescription { get; set; }

        /// <summary>
        /// Gets the file exporter used in the deployment.
        /// </summary>
        public IFileExportingStrategy FileExporter => Options.FileExporter;

        /// <summary>
        /// Gets the resource language for the translation provider.
        /// </summary>
        public static string ResourceLanguage => LocalizedStrings.ResourceLanguage;

        /// <summary>
        /// Gets the package deployment options assigned to this deployment.
        /// </summary>
        public PackageDeploymentOptions Options { get; }

        /// <summary>
        /// Adds a <see cref="DeployableProduct"/> to this deployment.
        /// </summary>
        /// <param name="product">The product to be added.</param>
        public void AddProduct(DeployableProduct product)
        {
            _products.Add(product);
        }

        /// <summary>
        /// Adds a group of <see cref="DeployableProduct"/> elements to this deployment.
        /// </summary>
        /// <param name="products">Collection of products to be added.</param>
        public void AddProducts(IEnumerable<DeployableProduct> products)
        {
            _products.AddRange(products);
        }

        /// <summary>
        /// Analyzes the Package Manager installer and extracts the <see cref="DeployableProduct" />
        /// elements to describe each product that is part of this installer.
        /// </summary>
        /// <param name="installerPath">Path to the installer, which can be a
        /// Package Manager Installer (.exe) or a Package Manager Pre-Installer (.zip or directory).</param>
        /// <param name="cancellationToken">A cancellation token to monitor for requests to cancel the asynchronous operation.</param>
        /// <returns>The list of deployable products contained in this installer.</returns>
        public async Task<IEnumerable<DeployableProduct>>
            GetDeployableProductsFromInstaller(string installerPath, CancellationToken cancellationToken)
        {
            try
            {
                var installerMetadata = await GetInstallerMetadataAsync(installerPath, cancellationToken);

                if (installerMetadata == null)
                {
                    throw new InvalidInstallerException(_packageManager);
                }

                // StoreAPI used for searching
                StoreApi internalStoreApi = null;
                // Only a store created here is disposed in the finally block; a caller-supplied
                // one is left open.
                try
                {
                    if (_storeApi is null)
                    {
                        // Without exportInfo, PopulateStoreApi returns null when no configuration
                        // is found or init fails. In that case the product query receives a null
                        // store.
                        internalStoreApi = await PopulateStoreApi();
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    return await installerMetadata.GetProductsListAsync(_packageManager, _storeApi ?? internalStoreApi, cancellationToken);
                }
                finally
                {
                    internalStoreApi?.Dispose();
                }
            }
            catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
            {
                return Enumerable.Empty<DeployableProduct>();
            }
        }

        /// <summary>
        /// Exports the contents of this deployment to the output directory.
        /// </summary>
        /// <param name="outputDir">Output directory.</param>
        /// <param name="progressReporter">Optional object to report progress to.</param>
        /// <param name="cancellationToken">A cancellation token to monitor for requests to cancel the asynchronous operation.</param>
        public async Task Export(string outputDir, IProgress<ExportProgress> progressReporter, CancellationToken cancellationToken)
        {
            var exportInfo = new DeploymentExportInformation(
                _packageManager,
                outputDir,
                progressReporter,
                cancellationToken,
                PackageExported,
                EulaExported,
                ProxyAuthenticationRequired)
            { Options = Options };
            exportInfo.DownloadCacheDirectory = DownloadCacheHelpers.GetDownloadCacheDirectory(exportInfo);

            // PopulateStoreApi returns an instance only when it created one, so the using block
            // never disposes a caller-supplied store. A null result is allowed by using.
            using (await PopulateStoreApi(exportInfo))
            {
                // Stays empty until the temporary feed is named, so the finally block removes
                // feeds only when this run added them.
                string[] tempFeedNamesToRegister = Array.Empty<string>();
                try
                {
                    try
                    {
                        // Handlers are attached before any work and always detached in the outer
                        // finally, even on failure.
                        exportInfo.PackageManager.ProxyAuthenticationRequired += exportInfo.PackageManager_ProxyAuthenticationRequired;
                        if (!(exportInfo.StoreApi is null))
                        {
                            exportInfo.StoreApi.ProxyAuthenticationRequired += exportInfo.StoreApi_ProxyAuthenticationRequired;
                        }

                        // A directory that does not exist counts as empty and is created below.
                        // Existing files abort the export before anything is written.
                        if (!IsDirectoryEmpty(outputDir))
                        {
                            throw new IOException("The output directory is not empty.");
                        }

                        await CreateDirectories(exportInfo);
                        cancellationToken.ThrowIfCancellationRequested();

                        await CopyBinaries(exportInfo);

                        if (exportInfo.Options.ExcludeDotNetFrameworkPackage)
                        {
                            var deploymentFeedLocation = Path.Combine(
                                DeploymentDirectoryHelper.GetDeploymentSupportDirectory(exportInfo.PackageManager),
                                "ni-package-manager-packages-wine",
                                "Packages");
                            var feeds = new[]
                            {
                                new FeedConfiguration(DeploymentFeedName, deploymentFeedLocation, true, true)
                            };
                            // The name is recorded before the feed is added, so cleanup runs even
                            // if adding or updating fails partway.
                            tempFeedNamesToRegister = new[] { DeploymentFeedName };
                            await PackageManagerHelper.AddFeedConfigurationsAsync(feeds, exportInfo.PackageManager);
                            try
                            {
                                await PackageManagerHelper.UpdateFeedAsync(exportInfo.PackageManager, tempFeedNamesToRegister);
                            }
                            catch (NIPkgException e)
                            {
                                // An update failure is reported as an auto-register warning, with
                                // the original exception kept as inner.
                                throw new NIPkgException(NIPkgConstants.kNIPkg_WarningAutoRegisterFailed, exportInfo.PackageManager, innerExceptions: new[] { e });
                            }
                        }

                        var mediaSuiteDefinition = await ExportProducts(exportInfo);
                        cancellationToken.ThrowIfCancellationRequested();

                        await GenerateSuiteDefinitionFile(mediaSuiteDefinition, exportInfo);
                    }
                    catch (PathTooLongException e)
                    {
                        // A path length failure anywhere in the export is reported with the output
                        // directory and the length limit.
                        throw new DeploymentPathTooLongException(MaxTotalPathLength, outputDir, exportInfo.PackageManager, e);
                    }
                }
                finally
                {
                    // Cleanup errors from the package manager are swallowed so they do not replace
                    // the exception that ended the export.
                    if (tempFeedNamesToRegister.Length > 0)
                    {
                        try
                        {
                            await PackageManagerHelper.RemoveFeedConfigurationsAsync(tempFeedNamesToRegister, exportInfo.PackageManager);
                            await PackageManagerHelper.UpdateFeedAsync(exportInfo.PackageManager);
                        }
                        catch (NIPkgException)
                        {
                            // swallow the exception cuz we're only cleaning up
                        }
                    }

                    exportInfo.PackageManager.ProxyAuthenticationRequired -= exportInfo.PackageManager_ProxyAuthenticationRequired;
                    if (!(exportInfo.StoreApi is null))
                    {
                        exportInfo.StoreApi.ProxyAuthenticationRequired -= exportInfo.StoreApi_ProxyAuthenticationRequired;
                    }
                }
            }
        }

        private Task<IInstallerMetadata> GetInstallerMetadataAsync(string installerPath, CancellationToken cancellationToken)
        {
            // Probing reads files, so it runs on the thread pool. The token passed to Task.Run
            // only stops the work from starting; the explicit check below covers the gap between
            // the two probes.
            return Task.Run(() =>
            {
                // A blank or nonexistent path yields null, which the caller turns into
                // InvalidInstallerException.
                if (string.IsNullOrWhiteSpace(installerPath) || (!File.Exists(installerPath) && !Directory.Exists(installerPath)))
                {
                    return null;
                }

                // This will be null if metadata doesn't exist
                IInstallerMetadata metadata = OfflineInstallerMetadata.GetMetadata(installerPath, _packageManager);
                cancellationToken.ThrowIfCancellationRequested();
                if (metadata is null)
                {
                    metadata = OnlineInstallerMetadata.GetMetadata(installerPath, _packageManager);
                }

                return metadata;
            }, cancellationToken);
        }

        private bool IsVersionCompatible(Version version)
        {
            var frameworkVersion = new Version(NIPkgVersion.kNIPkgVersionStringCompiled);
            return new Version(version.Major, version.Minor, version.Build) <= new Version(frameworkVersion.Major, frameworkVersion.Minor, frameworkVersion.Build);
        }

        private StoreApiConfiguration SearchProductsForStoreApiConfiguration()
        {
            // The first product that supplies a configuration wins, in the order products were
            // added.
            return _products.Select(product => product.FindStoreApiConfiguration()).FirstOrDefault(config => !(config is null));
        }

        private async Task<StoreApi> PopulateStoreApi(DeploymentExportInformation exportInfo = null)
        {
            // A caller-supplied store is reused but never returned, so the caller's using block
            // cannot dispose it.
            if (!(_storeApi is null))
            {
                if (!(exportInfo is null))
                {
                    exportInfo.StoreApi = _storeApi;
                    exportInfo.SkipStoreSearch = false;
                }

                return null;
            }

            // A configuration in Options takes precedence over any found on the products.
            var storeApiConfig = Options.StoreApiConfiguration ?? SearchProductsForStoreApiConfiguration();
            if (storeApiConfig is null)
            {
                if (!(exportInfo is null))
                {
                    // Without any configuration, export skips store searches instead of failing.
                    exportInfo.SkipStoreSearch = true;
                }

                return null;
            }

            try
            {
                if (!(exportInfo is null))
                {
                    exportInfo.SkipStoreSearch = false;
                }

                StoreApi instanceToDispose = new StoreApi(storeApiConfig.UserAgent, storeApiConfig.ProxyServer);
                try
                {
                    instanceToDispose.UsePreview = storeApiConfig.UsePreview;
                    if (!(storeApiConfig.StoreRequestExecutor is null))
                    {
                        instanceToDispose.RequestExecutor = storeApiConfig.StoreRequestExecutor;
                    }
                    await instanceToDispose.InitAsync(storeApiConfig.ServiceDefinitionFactory, CultureInfo.CurrentUICulture);

                    if (!(exportInfo is null))
                    {
                        exportInfo.StoreApi = instanceToDispose;
                    }
                }
                catch (Exception)
                {
                    // The half-initialized instance is disposed before rethrowing. The outer catch
                    // then turns the failure into a null result.
                    instanceToDispose.Dispose();
                    instanceToDispose = null;
                    throw;
                }

                return instanceToDispose;
            }
            catch (Exception)
            {
                // StoreAPI package is not deployable, cannot initialize search
            }

            return null;
        }

        private bool IsDirectoryEmpty(string path)
        {
            return !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any();
        }

        private async Task CreateDirectories(DeploymentExportInformation exportInfo)
        {
            await Task.Run(() =>
            {
                exportInfo.ReportOverallProgress(LocalizedStrings.DeploymentProgress_CreatingDirectories);
                Directory.CreateDirectory(exportInfo.OutputDir);
                Directory.CreateDirectory(exportInfo.BinDir);
                Directory.CreateDirectory(exportInfo.FeedsDir);
                Directory.CreateDirectory(exportInfo.PoolDir);
            });
        }

        private async Task<MediaSuiteDefinition> ExportProducts(DeploymentExportInformation exportInfo)
        {
            exportInfo.ReportOverallProgress(LocalizedStrings.DeploymentProgress_ExportingProducts);

            var mediaSuiteDefinition = new MediaSuiteDefinition
            {
                Name = Name,
                ShortDescription = ShortDescription,
                SuiteContents = new List<MediaProductDefinition>()
            };

            // The following formula accounts for this operation taking up to 97% of the progress of the suite
            var productProgressSpace = .97 / _products.Count;

            var productIndex = 0;
            foreach (var product in _products)
            {
                // Progress where this product starts. For example, index 1 of 4 starts at .02 +
                // .2425 = .2625.
                var progressAlreadyCompleted = .02 + (productIndex * productProgressSpace);

                var progress = new SynchronousProgress<ExportProgress>(obj =>
                {
                    // We are converting from the product percentage completeness (0 - 1.0) to the suite completeness,
                    // by multiplying the product progress percentage to the previous percentage completeness.
                    var suiteProgress = progressAlreadyCompleted + (obj.Percentage * productProgressSpace);
                    exportInfo.ReportProgress(suiteProgress, obj.Text);
                });

                // The task is kept so that its Exception can be inspected in the filter below.
                var exportProductTask = product.Export(exportInfo, progress);

                try
                {
                    var mediaProductDefinition = await exportProductTask;
                    mediaSuiteDefinition.SuiteContents.Add(mediaProductDefinition);
                }
                catch (Exception) when (exportProductTask.Exception != null)
                {
                    throw new AggregateException(
                    new NIPkgException(NIPkgConstants.kNIPkg_WarningProductDidNotExport, exportInfo.PackageManager, new[]
                    {
                        product.ProductDefinition.Name
                    }), exportProductTask.Exception);
                }

                productIndex++;
            }

            return mediaSuiteDefinition;
        }

        private async Task GenerateSuiteDefinitionFile(MediaSuiteDefinition mediaSuiteDefinition, DeploymentExportInformation exportInfo)
        {
            // 1% of the suite progress will be the suite definition generation.
            exportInfo.ReportOverallCumulativeProgress(.01, LocalizedStrings.DeploymentProgress_GeneratingSuiteDefinitionFile);

            var serializeFileTask = Task.Run(() =>
            {
                var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(MediaSuiteDefinition));
                using (var fileStream = File.Create(Path.Combine(exportInfo.BinDir, DeploymentExportInformation.SuiteDefinitionFileName)))
                {
                    serializer.WriteObject(fileStream, mediaSuiteDefinition);
                }
            });

            try
            {
                await serializeFileTask;
            }
            catch (Exception)
            {
                // The generic output error is paired with the task's own exception so the cause is
                // kept.
                throw new AggregateException(
                    new NIPkgException(NIPkgConstants.kNIPkg_WarningErrorGeneratingOutput, exportInfo.PackageManager), serializeFileTask.Exception);
            }
        }

        private async Task CopyBinaries(DeploymentExportInformation exportInfo)
        {
            exportInfo.CancellationToken.ThrowIfCancellationRequested();
            // The fractions are this step's shares of overall progress, .002 + .004 + .004 = .01
            // in total. Cancellation is checked before each of the three steps.
            await FileExporter.Initialize(exportInfo, .002);

            exportInfo.CancellationToken.ThrowIfCancellationRequested();
            await FileExporter.ExportCommonFiles(exportInfo, .004);

            exportInfo.CancellationToken.ThrowIfCancellationRequested();
            await FileExporter.ExportPackageManagerPackages(exportInfo, .004);
        }

        /// <summary>
        /// Suppress finalization and call internal dispose to release resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The manager is disposed at most once, only from an explicit Dispose, and only when
            // this instance created it.
            if (!_disposed && disposing && _shouldDisposePackageManager)
            {
                _packageManager.Dispose();
            }

            _disposed = true;
        }
    }
}
