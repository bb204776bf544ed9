using System.Runtime.Serialization;

namespace VelroRen.Launcher
{
    /// <summary>
    /// Saved as JSON. The tests expect "version" to hold the version that was last patched.
    /// </summary>
    [DataContract]
    public sealed class LauncherState
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "updatedUtc")]
        public string UpdatedUtc { get; set; }
    }
}
