/*
 * Runs as a Windows Installer custom action that stops an install or upgrade on a machine that is
 * not the current delegate while the delegate recorded in Active Directory runs an older
 * major.minor version. EnsureInstallOrUpgradeOnDelegateFirst stores the product name in static
 * fields. PerformDelegateFirstCheck then reads the domain naming context, this machine's id from
 * the registry, the delegate's id from up to three directory locations, and the delegate's server
 * record, and compares versions. Settings JSON is read by first deserializing only a version
 * number, then the matching partial schema. Most steps append a timestamped line to a log file
 * under the common application data folder, and the entry point turns any exception into
 * ActionResult.Failure.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.Text;
using System.DirectoryServices;
using Microsoft.Win32;
using System.Runtime.Serialization.Json;
using InstallerPrerequisites.Models;
using System.Management;

namespace InstallerPrerequisites
{
    public class CustomActions
    {
        /// <summary>
        /// Log path used by every call to WriteToErrorLog; its folder is created on the first write
        /// if it is absent.
        /// </summary>
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Garsavia\Garsavia for Active Directory\Logs\InstallerHelper.log");
        private const string LogFileName = "InstallerHelper.log";
        private const string MachineIdValueName = "MachineId";
        /// <summary>
        /// Null until EnsureInstallOrUpgradeOnDelegateFirst sets it from the session, so
        /// GetMachineId depends on the entry point running first.
        /// </summary>
        private static string InstallNodeName;
        private static string ProductName;
        /// <summary>
        /// Entry point called by the installer. Both catch blocks write the full exception to the
        /// log file and return Failure, and the Active Directory COM error gets its own session
        /// message.
        /// </summary>
        [CustomAction]
        public static ActionResult EnsureInstallOrUpgradeOnDelegateFirst(Session session)
        {
            session.Log("Enter EnsureInstallOrUpgradeOnDelegateFirst");
            ProductName = session["ProductName"];
            // The machine id is read from this path under HKLM, so the registry location follows
            // the product name of the package being installed.
            InstallNodeName = string.Concat(@"SOFTWARE\Garsavia\", ProductName);

            try
            {
                // session.Log is passed as a delegate so the check can write to the installer log
                // without holding the Session.
                return PerformDelegateFirstCheck(session["ProductVersion"], session.Log);
            }
            catch (DirectoryServicesCOMException ex)
            {
                WriteToErrorLog(string.Format("{0}", ex));
                session.Log("There is an issue accessing Active Directory. See InstallerHelper.log for more information.");
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                WriteToErrorLog(string.Format("{0}", ex));
                session.Log("Unable to validate version compatibility of delegate machine. See InstallerHelper.log for more information.");
                return ActionResult.Failure;
            }
        }
        /// <summary>
        /// Returns Success when there is no Garsavia container, when no delegate id is found, when
        /// this machine is the delegate, or when the delegate's major.minor is at least the
        /// install's. Otherwise it logs the reason, shows a warning dialog and returns Failure.
        /// </summary>
        private static ActionResult PerformDelegateFirstCheck(string versionString, Action<string> sessionLog)
        {
            WriteToErrorLog("Enter PerformDelegateFirstCheck");
            // Version.TryParse needs two to four numeric parts, so a ProductVersion such as "5"
            // leaves installVersion null and the install fails here.
            Version.TryParse(versionString, out Version installVersion);
            if (installVersion == null)
            {
                string message = string.Concat("Unable to determine the version to be installed from versionString: ", versionString);
                WriteToErrorLog(message);
                sessionLog(message);
                return ActionResult.Failure;
            }
            
            // ToString(2) logs only major.minor, the same parts the later comparison uses; for
            // example 5.2.1 is logged as 5.2.
            WriteToErrorLog("Evaluating prerequisites to install Garsavia version " + installVersion.ToString(2));
            // An empty naming context fails the install. It throws only on a domain controller,
            // where the outer catch logs it; other machines log the error in GetNamingContext and
            // fail with no session message.
            string namingContext = GetNamingContext();
            if (string.IsNullOrWhiteSpace(namingContext))
            {
                if (IsDomainController()) // only do this check for domain controllers
                {
                    throw new Exception("Naming Context is missing."); // missing configuration has been detected, this will throw
                }
                return ActionResult.Failure;
            }
            // If the Garsavia container is missing, nothing has been installed in the domain yet,
            // so the install goes ahead with no delegate check.
            if (DirectoryEntry.Exists(string.Concat(@"LDAP://CN=Garsavia,CN=System,", namingContext)))
            {
                // An empty id, from a missing key or value, never equals a delegate id that passed
                // the whitespace check, so such a machine is treated as not the delegate.
                string machineId = GetMachineId();
                WriteToErrorLog("Found Garsavia container. Checking if this machine [" + machineId + "] is the current delegate");
                string delegateMachineId = GetCurrentDelegateMachineId(namingContext);
                if (string.IsNullOrWhiteSpace(delegateMachineId))
                {
                    WriteToErrorLog("This current delegate could not be determined. Probably leftover from an older version.");
                }
                else if (delegateMachineId != machineId)
                {
                    WriteToErrorLog("This machine is not the current delegate. Checking that the current delegate [" + delegateMachineId + "] version is not less than this install version");
                    // Null when the server entry is missing or its JSON cannot be read;
                    // IsDelegateServerOnLowerVersion then counts it as lower, which leads to the
                    // not-found branch.
                    PartialGarsaviaAdServer delegateServer = GetDelegateServer(namingContext, delegateMachineId);
                    if (IsDelegateServerOnLowerVersion(delegateServer, installVersion))
                    {
                        // Stays empty when the server record is null, so the dialog then names no
                        // server.
                        string delegateServerSignature = string.Empty;
                        if (delegateServer != null)
                        {
                            delegateServerSignature = " [" + delegateServer.ServerName + " " + delegateServer.GarsaviaForAdVersion + "]";
                            WriteToErrorLog("The current delegate version" + delegateServerSignature + " is less than install version. Stopping installation.");
                            sessionLog("Garsavia for Active Directory cannot be installed on this computer because the delegate" + delegateServerSignature + " must be upgraded first.");
                        }
                        else
                        {
                            WriteToErrorLog("This machine is not the delegate and the current delegate was not found by ID [" + delegateMachineId + "]. Stopping installation.");
                            sessionLog("This machine is not the delegate and the current delegate was not found by ID [" + delegateMachineId + "]. The delegate must be upgraded first.");
                        }

                        // Shown in both failure branches, so the user sees why the install
                        // stopped; the call blocks until the dialog is dismissed.
                        MessageBox.Show(
                            "Garsavia for Active Directory cannot be installed on this computer because the delegate" + delegateServerSignature + " must be upgraded first.",
                            "Garsavia for Active Directory Installer",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1,
                            (MessageBoxOptions)0x1000); // system modal

                        return ActionResult.Failure;
                    }
                    WriteToErrorLog("This current delegate's version is not less than install version.");
                }
                else
                {
                    WriteToErrorLog("This machine is the current delegate.");
                }
            }
            else
            {
                WriteToErrorLog("Garsavia container not found in Active Directory.");
            }
            WriteToErrorLog("Proceeding with installation.");
            return ActionResult.Success;
        }
        /// <summary>
        /// Reads defaultNamingContext from rootDSE, for example DC=example,DC=com, which callers
        /// append to CN=System paths. A failure is rethrown only on a domain controller; elsewhere
        /// it is logged and an empty string is returned.
        /// </summary>
        private static string GetNamingContext()
        {
            WriteToErrorLog("Enter GetNamingContext");
            string namingContext = string.Empty;
            try
            {
                WriteToErrorLog("Get default naming context");
                using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://rootDSE"))
                {
                    namingContext = rootDse.Properties["defaultNamingContext"].Value.ToString();
                }
            }
            catch (Exception ex)
            {
                if (IsDomainController())
                {
                    throw; // only do this check for domain controllers
                }
                WriteToErrorLog(string.Format("Error reading the default naming context: {0}", ex));
            }
            return namingContext;
        }
        /// <summary>
        /// Reads the MachineId value under InstallNodeName in HKLM; a missing key or value gives an
        /// empty string. The key is opened with full-control rights, and a failure to open it is
        /// rethrown on a domain controller but gives an empty id elsewhere.
        /// </summary>
        private static string GetMachineId()
        {
            WriteToErrorLog("Enter GetMachineId");
            string machineId = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InstallNodeName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))
                {
                    if (key != null)
                    {
                        machineId = key.GetValue(MachineIdValueName, string.Empty).ToString();
                        key.Close();
                    }
                }
            }
            catch (Exception)
            {
                if (IsDomainController())
                {
                    throw; // only do this check for domain controllers
                }
            }
            return machineId;
        }
        /// <summary>
        /// Sources are tried in priority order: newest Global Settings, then the Garsavia
        /// container, then GarriRex. Returns null only when all three are empty.
        /// </summary>
        private static string GetCurrentDelegateMachineId(string namingContext)
        {
            WriteToErrorLog("Enter GetCurrentDelegateMachineId");
            try
            {
                // The delegate can be first from Global Settings. We go from most recent to oldest just in case.
                string delegateId = GetDelegateIdFromGlobalSettings(namingContext);
                if (!string.IsNullOrWhiteSpace(delegateId))
                {
                    return delegateId;
                }
                // Delegate can be defined from Garsavia, though possibly outdated.
                delegateId = GetDelegateIdFromGarsavia(namingContext);
                if (!string.IsNullOrWhiteSpace(delegateId))
                {
                    return delegateId;
                }

                // Delegate can be defined from GarriRex not upgraded, though possibly outdated.
                delegateId = GetDelegateIdFromGarriRex(namingContext);
                if (!string.IsNullOrWhiteSpace(delegateId))
                {
                    return delegateId;
                }
            }
            catch (Exception) 
            {
                WriteToErrorLog("Unable to find current delegate machine id.");
                throw;
            }
            // Null means no source named a delegate; the caller treats null and empty alike
            // through IsNullOrWhiteSpace.
            return null;
        }
        /// <summary>
        /// Finds the GlobalSettings child with the highest numeric name and extracts the delegate
        /// id from its JSON. Any error, including an unknown schema version thrown by
        /// GetDelegateIdFromJson, is logged and gives null, so the caller tries the next source.
        /// </summary>
        private static string GetDelegateIdFromGlobalSettings(string namingContext)
        {
            WriteToErrorLog("Enter GetDelegateIdFromGlobalSettings");
            try
            {
                int maxIndex = -1;
                string jsonSettings = null;
                string path = string.Concat(@"LDAP://CN=GlobalSettings,CN=Garsavia,CN=System,", namingContext);
                if (DirectoryEntry.Exists(path))
                {
                    using (var entry = new DirectoryEntry(path))
                    {
                        foreach (DirectoryEntry child in entry.Children)
                        {
                            if (child != null)
                            {
                                using (child)
                                {
                                    // Children are ranked by their numeric name: with names 1, 3
                                    // and 2, the url of child 3 wins. A missing name parses as -1
                                    // and never beats the starting value, while a non-numeric name
                                    // throws and abandons this whole source.
                                    int index = int.Parse(child.Properties["name"]?.Value?.ToString() ?? "-1");
                                    if (index > maxIndex)
                                    {
                                        maxIndex = index;
                                        // The url attribute holds the settings JSON text, which
                                        // GetDelegateIdFromJson parses.
                                        jsonSettings = child.Properties["url"]?.Value?.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
                return GetDelegateIdFromJson(jsonSettings);
            }
            catch (Exception ex) // this would mean Global Settings found but could not be read
            {
                WriteToErrorLog(string.Format("Error finding Global Settings: {0}", ex));
            }
            return null;
        }
        /// <summary>
        /// Reads the url attribute on the Garsavia container itself. A missing container or
        /// attribute passes null on, and GetDelegateIdFromJson returns null for it.
        /// </summary>
        private static string GetDelegateIdFromGarsavia(string namingContext)
        {
            WriteToErrorLog("Enter GetDelegateIdFromGarsavia");
            try
            {
                string jsonSettings = null;
                string path = string.Concat(@"LDAP://CN=Garsavia,CN=System,", namingContext);
                if (DirectoryEntry.Exists(path))
                {
                    using (var entry = new DirectoryEntry(path))
                    {
                        jsonSettings = entry.Properties["url"]?.Value?.ToString();
                    }
                }
                return GetDelegateIdFromJson(jsonSettings);
            }
            catch (Exception ex)
            {
                WriteToErrorLog(string.Format("Error finding Garsavia Settings: {0}", ex));
            }
            return null;
        }
        /// <summary>
        /// Works like GetDelegateIdFromGarsavia but reads the GarriRex container under CN=System.
        /// </summary>
        private static string GetDelegateIdFromGarriRex(string namingContext)
        {
            WriteToErrorLog("Enter GetDelegateIdFromGarriRex");
            try
            {
                string jsonSettings = null;
                string path = string.Concat(@"LDAP://CN=GarriRex,CN=System,", namingContext);
                if (DirectoryEntry.Exists(path))
                {
                    using (var entry = new DirectoryEntry(path))
                    {
                        jsonSettings = entry.Properties["url"]?.Value?.ToString();
                    }
                }
                return GetDelegateIdFromJson(jsonSettings);
            }
            catch (Exception ex)
            {
                WriteToErrorLog(string.Format("Error finding Garsavia Settings: {0}", ex));
            }
            return null;
        }
        /// <summary>
        /// Parses the JSON twice: first into a type holding only the version number, then into the
        /// partial schema for that version, whose member path holds the delegate id.
        /// </summary>
        private static string GetDelegateIdFromJson(string json)
        {
            WriteToErrorLog("Enter GetDelegateIdFromJson");
            if(!string.IsNullOrWhiteSpace(json))
            {
                var jsonBytes = Encoding.UTF8.GetBytes(json);
                GarsaviaVersionedSettings versionedSettings = DeserializeObject<GarsaviaVersionedSettings>(jsonBytes);
                // A missing version member deserializes as 0, and a failed parse gives null, which
                // also maps to 0, so both are read with the V1 layout. Versions 2 and 3 differ in
                // the member name inside passwordMonitoring, and version 5 reads it under general.
                switch(versionedSettings?.Version ?? 0)
                {
                    case 0:
                    case 1:
                        {
                            PartialSharedSettingsV1 schemaV1 = DeserializeObject<PartialSharedSettingsV1>(jsonBytes);
                            return schemaV1?.primeServerMachineId;
                        }
                    case 2:
                        {
                            PartialSharedSettingsV2 schemaV2 = DeserializeObject<PartialSharedSettingsV2>(jsonBytes);
                            return schemaV2?.PasswordMonitoring?.PrimeServerMachineId;
                        }
                    case 3:
                        {
                            PartialSharedSettingsV3 schemaV3 = DeserializeObject<PartialSharedSettingsV3>(jsonBytes);
                            return schemaV3?.PasswordMonitoring?.DelegateServerMachineId;
                        }
                    case 4:
                        {
                            PartialSharedSettingsV4 schemaV4 = DeserializeObject<PartialSharedSettingsV4>(jsonBytes);
                            return schemaV4?.PasswordMonitoring?.DelegateServerMachineId;
                        }
                    case 5:
                        {
                            PartialSharedSettingsV5 schemaV5 = DeserializeObject<PartialSharedSettingsV5>(jsonBytes);
                            return schemaV5?.General?.DelegateServerMachineId;
                        }
                    default:
                        {
                            // An unknown version, such as 6, throws; each of the three source
                            // readers catches this, logs it and returns null.
                            throw new Exception(string.Format("Unexpected settings schema: {0}", versionedSettings?.Version));
                        }
                }
            }
            return null;
        }
        /// <summary>
        /// Deserializes with DataContractJsonSerializer. Any failure, such as malformed or empty
        /// input, is logged with the target type's name and returns null, so every caller must
        /// handle null.
        /// </summary>
        private static T DeserializeObject<T>(byte[] jsonBytes) where T : class
        {
            try
            {
                DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
                using (MemoryStream jsonStream = new MemoryStream(jsonBytes))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), settings);
                    return (T)ser.ReadObject(jsonStream);
                }
            }
            catch (Exception ex)
            {
                WriteToErrorLog(string.Format("Problem deserializing data for {0} with exception: {1}", typeof(T).Name, ex));
            }
            return null;
        }
        /// <summary>
        /// Looks up the delegate's entry under CN=Servers by its machine id and deserializes the
        /// JSON stored in its url attribute. A missing attribute becomes an empty string, which
        /// fails deserialization and returns null, the same as a missing entry.
        /// </summary>
        private static PartialGarsaviaAdServer GetDelegateServer(string namingContext, string delegateMachineId)
        {
            WriteToErrorLog("Enter GetDelegateServer");
            // The machine id goes into the distinguished name as it is, so it has to be a valid CN
            // value for the lookup to succeed.
            string path = string.Concat(@"LDAP://CN=", delegateMachineId, @",CN=Servers,CN=Garsavia,CN=System,", namingContext);
            if (DirectoryEntry.Exists(path))
            {
                using (var serverEntry = new DirectoryEntry(path))
                {
                    string json = serverEntry.Properties["url"]?.Value?.ToString() ?? string.Empty;
                    byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
                    return DeserializeObject<PartialGarsaviaAdServer>(jsonBytes);
                }
            }
            return null;
        }
        /// <summary>
        /// Returns true when the delegate's version cannot be parsed, including when the server is
        /// null, or when its major.minor is below the install's. Build and revision are ignored: a
        /// delegate on 3.2.9 against an install of 3.3.0 is lower, while 3.3.0 against 3.3.7 is
        /// not.
        /// </summary>
        private static bool IsDelegateServerOnLowerVersion(PartialGarsaviaAdServer server, Version installVersion)
        {
            WriteToErrorLog("Enter IsDelegateServerOnLowerVersion");
            bool parsed = Version.TryParse(server?.GarsaviaForAdVersion ?? string.Empty, out Version delegateServerVersion);
            return (!parsed ||
                delegateServerVersion.Major < installVersion.Major ||
                (delegateServerVersion.Major == installVersion.Major && delegateServerVersion.Minor < installVersion.Minor));
        }
        /// <summary>
        /// Asks WMI for the operating system's ProductType and reads only the first row; with no
        /// rows productType stays 0 and the result is false. Connection and query errors are not
        /// caught here and reach the caller.
        /// </summary>
        private static bool IsDomainController()
        {
            var productType = 0; // unknown
            var scope = new ManagementScope(@"\\.\root\cimv2");
            scope.Connect();
            var query = new ObjectQuery("SELECT ProductType FROM Win32_OperatingSystem");
            using (var searcher = new ManagementObjectSearcher(scope, query))
            using (ManagementObjectCollection managementObjects = searcher.Get())
            {
                foreach (ManagementObject managementObject in managementObjects)
                {
                    productType = int.Parse(managementObject["ProductType"].ToString());
                    break;
                }
            }
            // 1 = Workstation
            // 2 = Domain Controller
            return productType == 2;
        }
        /// <summary>
        /// Creates the log folder if needed, reads the whole existing log, appends one line stamped
        /// with local time and writes the file back, so each call reads and rewrites the full log.
        /// </summary>
        private static void WriteToErrorLog(string text)
        {
            string directory = Path.GetDirectoryName(LogFile);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var sb = new StringBuilder();
            if (File.Exists(LogFile))
            {
                sb.Append(File.ReadAllText(LogFile));
            }
            sb.AppendLine(DateTime.Now +" - " + text);
            File.WriteAllText(LogFile, sb.ToString());
        }
    }
}
