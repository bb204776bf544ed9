using System.Collections.Generic;
using System.Runtime.Serialization;

namespace VelroRen.Patching
{
    /// <summary>
    /// The tests expect validation to refuse Format 2 and a plain-http BaseUrl that is not on
    /// loopback.
    /// </summary>
    [DataContract]
    public sealed class PatchManifest
    {
        [DataMember(Name = "format")]
        public int Format { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "baseUrl")]
        public string BaseUrl { get; set; }

        [DataMember(Name = "files")]
        public List<PatchFile> Files { get; set; }
    }
}
