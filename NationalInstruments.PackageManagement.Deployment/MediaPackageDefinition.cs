/*
 * One package of a product as written into the suite definition, identified by name, version and
 * architecture.
 */
using System.Runtime.Serialization;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// A package of a product.
    /// </summary>
    [DataContract]
    public class MediaPackageDefinition
    {
        [DataMember]
        public string PackageName { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string Architecture { get; set; }
    }
}
