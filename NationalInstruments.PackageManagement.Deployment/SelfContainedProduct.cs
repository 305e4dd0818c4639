using System.Collections.Generic;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Represents a supported Application. A product
    /// that can fully export an Application from a generic
    /// <see cref="DeploymentSource"/> or from a known
    /// main package present in the sources, and a
    /// set of <see cref="DeploymentSource"/>
    /// </summary>
    public class SelfContainedProduct : DeployableProduct
    {
        /// <summary>
        /// Creates a <see cref="SelfContainedProduct"/> from a generic <see cref="DeploymentSource"/>
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="majorVersion"></param>
        /// <param name="mainSource"></param>
        public SelfContainedProduct(string name, string description, string majorVersion, DeploymentSource mainSource) : base(name, description, majorVersion, mainSource)
        {
        }

        /// <summary>
        /// Creates a <see cref="SelfContainedProduct"/> from a main package, and one or more
        /// <see cref="DeploymentSource"/>
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="majorVersion"></param>
        /// <param name="mainPackage"></param>
        /// <param name="sources"></param>
        public SelfContainedProduct(string name, string description, string majorVersion, PackageId mainPackage, IEnumerable<DeploymentSource> sources)
            : base(name, description, majorVersion, mainPackage, sources)
        {
        }
    }
}
