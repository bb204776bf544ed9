using System.Runtime.Serialization;

namespace VelroRen.Launcher
{
    /// <summary>
    /// Read from a JSON file. The DataMember names are the keys, so renaming a property does not
    /// change the file format.
    /// </summary>
    [DataContract]
    public sealed class LauncherConfiguration
    {
        [DataMember(Name = "manifestUrl")]
        public string ManifestUrl { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "gameExecutable")]
        public string GameExecutable { get; set; }

        [DataMember(Name = "allowHttpForLocalTesting")]
        public bool AllowHttpForLocalTesting { get; set; }
    }
}
