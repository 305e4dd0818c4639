using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.ExtensionMethods;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// A virtual base class for all deployment sources. A deployment source can
    /// be packaged into a media file in a deployment suite.
    /// </summary>
    public abstract class DeploymentSource
    {
        #region Protected Properties

        /// <summary>
        /// A list that contains packages provided by this source
        /// </summary>
        protected readonly List<PackageMetadata> ProvidedPackages = new List<PackageMetadata>();

        #endregion

        #region Public Properties
        /// <summary>
        /// The StoreAPIConfiguration for this deployment source
        /// </summary>
        [Obsolete]
        internal abstract StoreApiConfiguration StoreApiConfiguration { get; set; }

        /// <summary>
        /// The output type when building the suite from this source
        /// </summary>
        public abstract SourceOutputType OutputType { get; }

        #endregion

        /// <summary>
        /// Gets all packages available via this source
        /// </summary>
        /// <returns>An enumerable of all packages</returns>
        public virtual IEnumerable<MediaPackageDefinition> GetPackages()
        {
            // Packages served by the MediaBuilder plugin are excluded, and only name, version and
            // architecture are copied. The query is deferred, so it reflects ProvidedPackages at
            // the time of enumeration. Changing that list while a caller is enumerating throws
            // InvalidOperationException.
            return ProvidedPackages.Where(p => p.Plugin != NIPkgPlugin.MediaBuilder)
                .Select(p => new MediaPackageDefinition()
                {
                    PackageName = p.PackageName,
                    Version = p.Version,
                    Architecture = p.Architecture
                });
        }

        /// <summary>
        /// Gets the main package described by this source
        /// </summary>
        /// <returns>The PackageId of the main package described by this source.</returns>
        public abstract PackageId GetMainPackage();

        /// <summary>
        /// Exports the source to disk
        /// </summary>
        internal abstract Task<Dictionary<PackageMetadata, string>> Export(DeploymentExportInformation exportInfo);
    }
}
