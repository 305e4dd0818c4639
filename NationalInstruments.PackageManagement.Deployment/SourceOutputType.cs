namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// How a deployment source puts its packages into the installer.
    /// </summary>
    public enum SourceOutputType
    {
        /// <summary>The packages are copied into the installer's pool.</summary>
        SelfContained,
        /// <summary>The installer names the feeds that hold the packages.</summary>
        Partial,
        /// <summary>The installer holds a feed that references each package where it lies.</summary>
        AbsolutePartial,
        /// <summary>Package Manager packages: the installer names the feeds of the deployable products.</summary>
        DeployableProducts,
        /// <summary>Package Manager packages: all of them are copied into the installer.</summary>
        AllProducts,
    }
}
