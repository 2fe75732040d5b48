/*
 * Reads the delegate id of version 5 settings JSON from general.delegateServerMachineId rather
 * than from passwordMonitoring.
 */
using System.Runtime.Serialization;

namespace InstallerPrerequisites.Models
{
    [DataContract]
    public class PartialSharedSettingsV5
    {
        [DataMember(Name = "general")]
        public GeneralSettings General { get; set; }

        /// <summary>
        /// The serializer skips this constructor, so a missing general member stays null and the
        /// caller's ?. returns null.
        /// </summary>
        public PartialSharedSettingsV5()
        {
            this.General = new GeneralSettings();
        }

        [DataContract]
        public class GeneralSettings
        {
            [DataMember(Name = "delegateServerMachineId")]
            public string DelegateServerMachineId { get; set; }

            public GeneralSettings()
            {
                DelegateServerMachineId = string.Empty;
            }
        }
    }
}
