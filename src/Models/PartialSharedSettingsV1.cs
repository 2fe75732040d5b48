/*
 * Reads the top-level delegate id from version 0 or 1 settings JSON.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Runtime.Serialization;

namespace InstallerPrerequisites.Models
{
    [DataContract]
    public class PartialSharedSettingsV1
    {
        [DataMember(Name = "primeServerMachineId")]
        public string primeServerMachineId { get; set; }

        /// <summary>
        /// DataContractJsonSerializer does not run this constructor, so a missing member stays null
        /// after deserializing.
        /// </summary>
        public PartialSharedSettingsV1()
        {
            primeServerMachineId = string.Empty;
        }
    }
}
