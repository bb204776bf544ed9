using System.Runtime.Serialization;

namespace VelroRen.Patching
{
    /// <summary>
    /// Path is relative and uses '/' separators. Sha256 must be exactly 64 hex characters.
    /// </summary>
    [DataContract]
    public sealed class PatchFile
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "size")]
        public long Size { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }
    }
}
