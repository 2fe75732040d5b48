/*
 * Reads the delegate id of version 2 settings JSON from passwordMonitoring.primeServerMachineId;
 * other members of the JSON are ignored.
 */
using System.Runtime.Serialization;

namespace InstallerPrerequisites.Models
{
    [DataContract]
    public class PartialSharedSettingsV2
    {
        [DataMember(Name = "passwordMonitoring")]
        public PasswordMonitoringControl PasswordMonitoring { get; set; }

        /// <summary>
        /// The serializer does not run this constructor, so JSON without passwordMonitoring leaves
        /// this property null, which the caller handles with ?..
        /// </summary>
        public PartialSharedSettingsV2()
        {
            this.PasswordMonitoring = new PasswordMonitoringControl();
        }

        [DataContract]
        public class PasswordMonitoringControl
        {
            [DataMember(Name = "primeServerMachineId")]
            public string PrimeServerMachineId { get; set; }

            public PasswordMonitoringControl ()
            {
                PrimeServerMachineId = string.Empty;
            }
        }
    }
}
