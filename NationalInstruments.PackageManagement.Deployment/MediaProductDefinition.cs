using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// A product of an installer: its main package and the feeds and packages that install it.
    /// </summary>
    [DataContract]
    public class MediaProductDefinition
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ShortDescription { get; set; }

        [DataMember]
        public string MajorVersion { get; set; }

        /// <summary>
        /// Main package identity. An export overwrites version and architecture from the matching
        /// package.
        /// </summary>
        [DataMember]
        public string PackageName { get; set; }

        [DataMember]
        public string PackageVersion { get; set; }

        [DataMember]
        public string Architecture { get; set; }

        /// <summary>
        /// Both lists are replaced with new ones on each export.
        /// </summary>
        [DataMember]
        public List<MediaFeedDefinition> Feeds { get; set; }

        [DataMember]
        public List<MediaPackageDefinition> Packages { get; set; }

        [DataMember]
        public bool Preselect { get; set; }
    }
}
