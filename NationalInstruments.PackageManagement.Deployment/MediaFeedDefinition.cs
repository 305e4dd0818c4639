using System.Runtime.Serialization;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// A feed that an installer names.
    /// </summary>
    [DataContract]
    public class MediaFeedDefinition
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Offline installers read it back relative to the suite file's directory.
        /// </summary>
        [DataMember]
        public string Path { get; set; }

        /// <summary>
        /// Empty for a product's pool feed.
        /// </summary>
        [DataMember]
        public string Type { get; set; }
    }
}
