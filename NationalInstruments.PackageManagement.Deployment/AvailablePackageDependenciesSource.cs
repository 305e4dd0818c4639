using System.Collections.Generic;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// A package and its dependencies among the packages available from the registered feeds, exported as the
    /// Package Manager output type says: AllProducts into the pool, DeployableProducts by naming their feeds.
    /// </summary>
    public class AvailablePackageDependenciesSource : PackageDependenciesSource
    {
        /// <summary>
        /// DeployableProducts becomes Partial and every other output type becomes SelfContained.
        /// Dependencies are looked up only among packages available from the registered feeds.
        /// </summary>
        public AvailablePackageDependenciesSource(PackageId mainPackage, SourceOutputType outputType)
            : base(mainPackage, outputType == SourceOutputType.DeployableProducts ? SourceOutputType.Partial : SourceOutputType.SelfContained)
        {
            AvailableDependencies = true;
            PackageLocatorStrategies = new List<IPackageLocatorStrategy> { new PackageFromAvailableStrategy() };
        }
    }
}
