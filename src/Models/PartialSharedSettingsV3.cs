/*
 * Reads the delegate id of version 3 settings JSON from
 * passwordMonitoring.delegateServerMachineId, unlike version 2, where the member is
 * primeServerMachineId.
 */
using System.Runtime.Serialization;

namespace InstallerPrerequisites.Models
{
    [DataContract]
    public class PartialSharedSettingsV3
    {
        [DataMember(Name = "passwordMonitoring")]
        public PasswordMonitoringControl PasswordMonitoring { get; set; }

        /// <summary>
        /// The serializer skips this constructor, so a missing passwordMonitoring stays null and
        /// the caller's ?. returns null.
        /// </summary>
        public PartialSharedSettingsV3()
        {
            this.PasswordMonitoring = new PasswordMonitoringControl();
        }

        [DataContract]
        public class PasswordMonitoringControl
        {
            [DataMember(Name = "delegateServerMachineId")]
            public string DelegateServerMachineId { get; set; }

            public PasswordMonitoringControl()
            {
                DelegateServerMachineId = string.Empty;
            }
        }
    }
}
