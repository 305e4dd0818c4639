using NationalInstruments.PackageManagement.Core;
using System.Collections.Generic;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Class that represents a deployable product in the Deployment Suite.
    /// </summary>
    public class DynamicProduct : DeployableProduct
    {
        /// <summary>
        /// Constructor that takes just a name and a major version.
        /// </summary>
        /// <param name="name">Name of the product.</param>
        /// <param name="description">Description of the package.</param>
        /// <param name="majorVersion">Major version of the product.</param>
        /// <param name="mainSource">Main source for the product.</param>
        public DynamicProduct(string name, string description, string majorVersion, DeploymentSource mainSource)
            : base(name, description, majorVersion, mainSource)
        { }

        /// <summary>
        /// Constructor for a DynamicProduct that takes a PackageId for the main package.
        /// Intended for test code only. Use the constructor taking a main source instead.
        /// </summary>
        /// <param name="name">Name of the product.</param>
        /// <param name="description">Description of the package.</param>
        /// <param name="majorVersion">Major version of the product.</param>
        /// <param name="mainPackage">PackageId of the main package to install.</param>
        public DynamicProduct(string name, string description, string majorVersion, PackageId mainPackage, IEnumerable<DeploymentSource> sources)
            : base(name, description, majorVersion, mainPackage, sources)
        { }
    }
}
