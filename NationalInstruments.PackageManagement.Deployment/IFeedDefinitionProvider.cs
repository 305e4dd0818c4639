using System.Collections.Generic;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// A deployment source whose product names feeds in the installer.
    /// </summary>
    public interface IFeedDefinitionProvider
    {
        /// <summary>
        /// Feeds that the product names after an export, added after its pool feed.
        /// </summary>
        IEnumerable<MediaFeedDefinition> GetFeedDefinitions();
    }
}
