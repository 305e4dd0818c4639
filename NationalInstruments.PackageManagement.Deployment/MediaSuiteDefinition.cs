/*
 * Holds the installer's name, its description and its products, serialized as the suite
 * definition.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// The suite definition file (bin/suite.dat) of an installer.
    /// </summary>
    [DataContract]
    public class MediaSuiteDefinition
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ShortDescription { get; set; }

        [DataMember]
        public List<MediaProductDefinition> SuiteContents { get; set; }

        /// <summary>
        /// Defaults to the highest supported installer schema version as a string, so a definition
        /// that never sets it declares that version.
        /// </summary>
        [DataMember]
        public string SchemaVersion { get; set; } = DeploymentConstants.HighestSupportedInstallerSchemaVersion.ToString();
    }
}
