/*
 * Reads version 4 settings JSON with the same layout as version 3: the delegate id comes from
 * passwordMonitoring.delegateServerMachineId.
 */
using System.Runtime.Serialization;

namespace InstallerPrerequisites.Models
{
    [DataContract]
    public class PartialSharedSettingsV4
    {
        [DataMember(Name = "passwordMonitoring")]
        public PasswordMonitoringControl PasswordMonitoring { get; set; }

        /// <summary>
        /// The serializer skips this constructor, so a missing passwordMonitoring stays null and
        /// the caller's ?. returns null.
        /// </summary>
        public PartialSharedSettingsV4()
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
