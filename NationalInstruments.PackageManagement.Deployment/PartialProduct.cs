using System.Collections.Generic;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Represents a supported PartialProduct.
    /// A product that will be able to get, at most, a subset
    /// of the Main Product (defined by the PartialSource)
    /// </summary>
    public class PartialProduct : DeployableProduct
    {
        /// <summary>
        /// Defines a PartialProduct from a PartialSource.
        /// </summary>
        /// <param name="name">Product name</param>
        /// <param name="description">Product description</param>
        /// <param name="majorVersion">Product major version</param>
        /// <param name="mainSource">Product MainSource</param>
        public PartialProduct(string name, string description, string majorVersion, PartialSource mainSource) : base(name, description, majorVersion, mainSource)
        {
            // Only this constructor sets PartialOnly. The inferred-source constructor leaves it as
            // the base constructor sets it.
            PartialOnly = true;
        }

        /// <summary>
        /// Defines a PartialProduct from a MainPackage and optional sources.
        /// Used when the deployment system is expected to infer the source.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="majorVersion"></param>
        /// <param name="mainPackage"></param>
        /// <param name="sources"></param>
        public PartialProduct(string name, string description, string majorVersion, PackageId mainPackage, IEnumerable<PartialSource> sources)
            : base(name, description, majorVersion, mainPackage, sources)
        {
        }
    }
}
