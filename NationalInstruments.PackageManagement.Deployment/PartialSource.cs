using System;
using NationalInstruments.PackageManagement.Core;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// PartialSource to be used on to provide an application that cannot
    /// provide the main package itself, but is expected to be able
    /// to get all of its necessary packages from the PartialSource
    /// It is a subclass of MediaFeedDefinition, so all ways to
    /// enable connectivity are available in the PartialSource class
    /// as they are in the MediaFeedDefinition class. This will automatically
    /// be enabled within a PartialProduct, so it is optional to do so.
    /// Please note that there will be a number of expected
    /// packages to be discovered within a Partial Source, so please ensure
    /// the feed that contains this source can provide the product's main package
    /// or throw an exception.
    /// The following example demonstrates using a PartialSource with a PartialProduct.
    /// <code>
    /// var mainPackage = new PackageId("Company.App.x86", "1.0.0.0", "x86");
    /// var partialSource = new PartialSource(mainPackage,  "\\myServer\Packages\myCompanyMainAppPackages");
    /// var product = new PartialProduct("App", "Description", "1", partialSource);
    /// await DeploymentSystem
    ///     .ExportPartialInstallerAsync(product, @"c:\ExportPath\Partial")
    ///     .ConfigureAwait(false);
    /// </code>
    /// </summary>
    public class PartialSource : DeploymentSource, IFeedDefinitionProvider
    {
        private readonly PackageId _mainPackage;

        /// <summary>
        /// Create a new PartialSource for the MainPackage in a Partial Installer found at FeedPath
        /// </summary>
        /// <param name="mainPackage">The matching package to the Product's MainPackage</param>
        /// <param name="feedPath">The feed path for the Partial Installer</param>
        /// <param name="feedName">The feed name for the Partial Installer</param>
        /// <param name="feedType">The leveltype of the feed</param>
        public PartialSource(PackageId mainPackage, string feedPath, string feedName = null, string feedType = null)
        {
            _mainPackage = mainPackage;
            FeedPath = feedPath;
            FeedName = feedName ?? string.Format(CultureInfo.InvariantCulture, "{0}-{1}-feed", _mainPackage.PackageName, _mainPackage.Version);
            // Normalized to empty so the feed definition built from it never carries a null Type.
            FeedType = feedType ?? string.Empty;
        }

        /// <summary>
        /// The name of the Partial Installers Feed
        /// </summary>
        public string FeedName { get; }

        /// <summary>
        /// The path to the Partial Installers
        /// </summary>
        public string FeedPath { get; }

        /// <summary>
        /// The type of this Partial Installer's feed.
        /// </summary>
        public string FeedType { get; }

        [Obsolete]
        internal override StoreApiConfiguration StoreApiConfiguration { get; set; }

        /// <summary>
        /// SourceOutputType for the deployment source. See <see cref="SourceOutputType"/>
        /// </summary>
        public override SourceOutputType OutputType => SourceOutputType.Partial;

        /// <summary>
        /// Gets a <see cref="IEnumerable{MediaFeedDefinition}"/> from underlying sources.
        /// </summary>
        /// <returns>An <see cref="IEnumerable{T}"/> of type <see cref="MediaFeedDefinition"/>.</returns>
        public IEnumerable<MediaFeedDefinition> GetFeedDefinitions()
        {
            // A new single-entry list is built on each call, so callers may modify it without
            // touching this source.
            return new List<MediaFeedDefinition> { new MediaFeedDefinition { Name = FeedName, Path = FeedPath, Type = FeedType } };
        }

        /// <summary>
        /// Gets the main package of the partial installer.
        /// </summary>
        /// <returns>
        /// A <see cref="PackageId"/> representing the main package.
        /// </returns>
        public override PackageId GetMainPackage()
        {
            return _mainPackage;
        }

        /// <summary>
        /// Exports a complete export from all of the packages in the partial feed.
        /// </summary>
        /// <param name="exportInfo">Packages of this type should just always copy the package from feedPath to the exportPath</param>
        /// <returns>The name and path of all exported packages</returns>
        internal override async Task<Dictionary<PackageMetadata, string>> Export(DeploymentExportInformation exportInfo)
        {
            // Cleared first so a repeated Export reports only this run's feed contents, not
            // packages left from an earlier call.
            ProvidedPackages.Clear();

            var exportedPackages = new Dictionary<PackageMetadata, string>();
            var allPackages = await PackageManagerHelper.GetFeedContentsAsync(FeedPath, exportInfo.PackageManager);
            // An empty feed is treated as an invalid feed, not as an export with nothing in it.
            if (allPackages.Count < 1)
            {
                throw new NIPkgException(NIPkgResult.ErrorFeedInvalid, exportInfo.PackageManager, new[] {FeedPath});
            }

            // Cancellation is checked once, after the feed listing returns; the loop below does
            // not check it again.
            exportInfo.CancellationToken.ThrowIfCancellationRequested();
            foreach (var package in allPackages)
            {
                ProvidedPackages.Add(package);
                // The path is left empty because the packages stay in the partial feed and are not
                // copied. The indexer overwrites a repeated key instead of throwing.
                exportedPackages[package] = string.Empty;
            }

            return exportedPackages;
        }
    }
}
