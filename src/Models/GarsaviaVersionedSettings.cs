/*
 * Reads only the top-level version of settings JSON; a missing version stays 0.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Runtime.Serialization;

namespace InstallerPrerequisites.Models
{
    [DataContract]
    public class GarsaviaVersionedSettings
    {
        [DataMember(Name = "version")]
        public int Version { get; set; }
    }
}
