/*
 * Holds the server record's product version, compared by major.minor, and its name for messages.
 */
using System.Runtime.Serialization;

namespace InstallerPrerequisites.Models
{
    [DataContract]
    public class PartialGarsaviaAdServer
    {
        [DataMember(Name = "garsaviaForAdVersion")]
        public string GarsaviaForAdVersion { get; set; }
        [DataMember(Name = "serverName")]
        public string ServerName { get; set; }
    }
}
