/*
 * Tests EnsureInstallOrUpgradeOnDelegateFirst end to end through Run, which builds the session,
 * captures its log and closes any dialog. Each case starts from state the constructor sets: the
 * registry MachineId and an LDAPURI that points at no server. Cases that need directory data call
 * StartDirectory before Run. It turns "DN|url" strings into LDIF through AddEntry, starts slapd
 * and repoints LDAPURI, and Dispose later kills that slapd and deletes its folder.
 * WMI_PRODUCT_TYPE makes the machine a domain controller for one case and is reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using InstallerPrerequisites;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace InstallerPrerequisites.Tests
{
    /// <summary>
    /// Runs the custom action as Windows Installer does, against a directory stand-in (slapd, from
    /// stubs/ad/start) that each case fills with its own entries, and reads what it says in the
    /// session log (standard output), in InstallerHelper.log and in the warning dialog, which
    /// Run closes. Where a case starts no directory, LDAPURI names a port where none listens.
    /// </summary>
    public class CustomActionsTests : IDisposable
    {
        private const string ProductName = "Garsavia for Active Directory";
        private const string ThisMachineId = "this-machine";
        private const string NamingContext = "DC=example,DC=test";
        private const string Container = "CN=Garsavia,CN=System";
        private const string GlobalSettings = "CN=GlobalSettings," + Container;
        private const string GarriRex = "CN=GarriRex,CN=System";
        private const string Servers = "CN=Servers," + Container;
        /// <summary>
        /// A "|" followed by the opening of a version 5 settings object; callers append an id and
        /// "\"}}" to close it. For example, Container + NamesDelegate + "delegate\"}}" gives the
        /// entry CN=Garsavia,CN=System with url
        /// {"version":5,"general":{"delegateServerMachineId":"delegate"}}.
        /// </summary>
        private const string NamesDelegate = "|{\"version\":5,\"general\":{\"delegateServerMachineId\":\"";
        /// <summary>
        /// The rest of a settings object that puts a different id at each place a delegate id could
        /// be read, so the id a case expects shows which place was read for its version: none or 1
        /// reads top, 2 monitoringPrime, 3 and 4 monitoringDelegate, 5 general.
        /// </summary>
        private const string Schema = "\"primeServerMachineId\":\"top\",\"passwordMonitoring\":{\"primeServerMachineId\":\"monitoringPrime\",\"delegateServerMachineId\":\"monitoringDelegate\"},\"general\":{\"delegateServerMachineId\":\"general\"}}";
        /// <summary>
        /// Where the action writes exception details; the domain controller case deletes it first
        /// so its match sees only that run.
        /// </summary>
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Garsavia\Garsavia for Active Directory\Logs\InstallerHelper.log");
        private static readonly string StartScript = FindStartScript();
        /// <summary>
        /// Titles of the forms Run closed, in order; the blocking cases expect one, the passing
        /// ones none.
        /// </summary>
        private readonly List<string> dialogs = new List<string>();
        /// <summary>
        /// Temporary folder of the running slapd, or null when the case started none, so Dispose
        /// has nothing to stop.
        /// </summary>
        private string directory;

        public CustomActionsTests()
        {
            // A port that was free a moment ago, so a case that starts no directory fails to
            // connect rather than reaching some other server; StartDirectory replaces it.
            Environment.SetEnvironmentVariable("LDAPURI", "ldap://localhost:" + FreePort());
            // The action reads this machine's id here; a delegate id equal to "this-machine" lets
            // the install go on with no server entry at all.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Garsavia\" + ProductName))
            {
                key.SetValue("MachineId", ThisMachineId);
            }
        }

        public void Dispose()
        {
            if (directory != null)
            {
                // The start script leaves slapd's process id in slapd.pid inside the folder it was
                // given.
                Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(directory, "slapd.pid")))).Kill();
                Directory.Delete(directory, true);
            }
        }

        private static string FindStartScript()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binaries' folder one level at a time until one holds
            // stubs/ad/start.
            while (!File.Exists(Path.Combine(root, "stubs/ad/start")))
            {
                // GetDirectoryName of "/repo/tests/bin/" is "/repo/tests/bin"; after trimming the
                // slash it gives "/repo/tests", one real level up.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            return Path.Combine(root, "stubs/ad/start");
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port; stopping the listener frees it
            // again, either for slapd or to stay empty.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts slapd with the naming context and these entries, each "DN below the naming
        /// context" or "DN|url"; their missing parents are added without a url.
        /// </summary>
        private void StartDirectory(params string[] entries)
        {
            // The naming context entry comes first because every other entry is written below it.
            var ldif = new StringBuilder("dn: " + NamingContext + "\nobjectClass: container\nobjectClass: dcObject\ndc: example\n");
            // DNs already emitted, so a parent shared by several entries, such as CN=System, is
            // written once.
            var written = new HashSet<string>();
            foreach (string entry in entries)
            {
                // No url in these cases contains a "|", so parts[1] is all of it.
                string[] parts = entry.Split('|');
                AddEntry(ldif, written, parts[0], parts.Length > 1 ? parts[1] : null);
            }
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "entries.ldif"), ldif.ToString());
            int port = FreePort();
            // Arguments are folder, port and LDIF path; a nonzero exit fails the case here, before
            // LDAPURI moves.
            using (Process start = Process.Start("bash", string.Format("\"{0}\" \"{1}\" {2} \"{1}/entries.ldif\"", StartScript, path, port)))
            {
                start.WaitForExit();
                Assert.Equal(0, start.ExitCode);
            }
            // Set only once slapd is up, so Dispose kills a process that exists.
            directory = path;
            Environment.SetEnvironmentVariable("LDAPURI", "ldap://localhost:" + port);
        }

        private static void AddEntry(StringBuilder ldif, HashSet<string> written, string dn, string url)
        {
            // Writes missing parents before the child, recursively:
            // "CN=GlobalSettings,CN=Garsavia,CN=System" first writes CN=System, then
            // CN=Garsavia,CN=System, then itself.
            int comma = dn.IndexOf(',');
            if (comma > 0 && !written.Contains(dn.Substring(comma + 1)))
            {
                AddEntry(ldif, written, dn.Substring(comma + 1), null);
            }
            written.Add(dn);
            // Takes the value of the first RDN after a three-character "CN=" prefix:
            // "CN=Servers,CN=Garsavia,CN=System" gives Servers.
            string name = comma > 0 ? dn.Substring(3, comma - 3) : dn.Substring(3);
            // DNs are given relative to the naming context, so it is appended here.
            ldif.AppendFormat("\ndn: {0},{1}\nobjectClass: container\ncn: {2}\nname: {2}\n", dn, NamingContext, name);
            if (url != null)
            {
                ldif.AppendFormat("url: {0}\n", url);
            }
        }

        /// <summary>
        /// A server entry below Servers whose url holds its version and name; doubled braces are
        /// literal in string.Format. Server("delegate", "2.2.9") is what the action's message shows
        /// as [delegate 2.2.9].
        /// </summary>
        private static string Server(string id, string version)
        {
            return string.Format("CN={0},{1}|{{\"garsaviaForAdVersion\":\"{2}\",\"serverName\":\"{0}\"}}", id, Servers, version);
        }

        private ActionResult Run(string productVersion, out string sessionLog)
        {
            var session = new Session();
            session["ProductName"] = ProductName;
            session["ProductVersion"] = productVersion;
            TextWriter standardOutput = Console.Out;
            var output = new StringWriter();
            // Session.Log writes to standard output, so the session log lands in this writer; the
            // finally restores the real output even when the action throws.
            Console.SetOut(output);
            // A Forms timer ticks only while the thread pumps messages, as an open dialog does;
            // each tick records and closes every open form, so a warning dialog cannot hang the
            // test.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // ToList copies the forms because closing one removes it from OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    dialogs.Add(form.Text);
                    form.Close();
                }
            };
            timer.Start();
            try
            {
                return CustomActions.EnsureInstallOrUpgradeOnDelegateFirst(session);
            }
            finally
            {
                timer.Dispose();
                Console.SetOut(standardOutput);
                sessionLog = output.ToString();
            }
        }

        /// <summary>
        /// An empty version and one with a non-numeric part both fail, and the log names the exact
        /// string.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("2.x")]
        public void AVersionThatCannotBeReadFails(string productVersion)
        {
            Assert.Equal(ActionResult.Failure, Run(productVersion, out string sessionLog));
            Assert.Contains("Unable to determine the version to be installed from versionString: " + productVersion + Environment.NewLine, sessionLog);
        }

        [Fact]
        public void AWorkstationThatReachesNoDirectoryFailsQuietly()
        {
            // With WMI_PRODUCT_TYPE unset the machine is a workstation; the unreachable directory
            // yields Failure and the log holds nothing past the entry line.
            Assert.Equal(ActionResult.Failure, Run("2.3.0", out string sessionLog));
            Assert.Equal("Enter EnsureInstallOrUpgradeOnDelegateFirst" + Environment.NewLine, sessionLog);
        }

        [Fact]
        public void ADomainControllerThatReachesNoDirectoryFailsAndLogsTheException()
        {
            if (File.Exists(LogFile))
            {
                File.Delete(LogFile);
            }
            Environment.SetEnvironmentVariable("WMI_PRODUCT_TYPE", "2");
            ActionResult result;
            string sessionLog;
            try
            {
                result = Run("2.3.0", out sessionLog);
            }
            finally
            {
                // Reset in finally so later cases run as a workstation even if Run throws.
                Environment.SetEnvironmentVariable("WMI_PRODUCT_TYPE", null);
            }
            Assert.Equal(ActionResult.Failure, result);
            Assert.Contains("Unable to validate version compatibility of delegate machine. See InstallerHelper.log for more information.", sessionLog);
            // A stack trace line after the exception shows the log holds full details.
            Assert.Matches(@"Exception.*\n\s+at ", File.ReadAllText(LogFile));
        }

        [Fact]
        public void ADelegateOnALowerMajorMinorBlocksWithTheWarningDialog()
        {
            // Product 2.3.0 against a delegate on 2.2.9: 2.2 is below 2.3, so the install blocks
            // and one dialog titled with the product name plus " Installer" appears.
            StartDirectory(Container + NamesDelegate + "delegate\"}}", Server("delegate", "2.2.9"));
            Assert.Equal(ActionResult.Failure, Run("2.3.0", out string sessionLog));
            Assert.Contains("Garsavia for Active Directory cannot be installed on this computer because the delegate [delegate 2.2.9] must be upgraded first.", sessionLog);
            Assert.Equal(new[] { "Garsavia for Active Directory Installer" }, dialogs);
        }

        /// <summary>
        /// Cases: a delegate on 2.3.0 under 2.3.7, the same major.minor; a delegate that is this
        /// machine; no settings container at all; a container with no url.
        /// </summary>
        [Theory]
        [InlineData("2.3.7", Container + NamesDelegate + "delegate\"}}", "CN=delegate," + Servers + "|{\"garsaviaForAdVersion\":\"2.3.0\",\"serverName\":\"delegate\"}")]
        [InlineData("2.3.0", Container + NamesDelegate + ThisMachineId + "\"}}")]
        [InlineData("2.3.0", "CN=System")]
        [InlineData("2.3.0", Container)]
        public void TheInstallGoesOn(string productVersion, params string[] entries)
        {
            StartDirectory(entries);
            Assert.Equal(ActionResult.Success, Run(productVersion, out string sessionLog));
            Assert.Empty(dialogs);
        }

        [Fact]
        public void ADelegateWithNoServerEntryBlocks()
        {
            // The settings name delegate "gone", and Servers exists but holds no entry for it.
            StartDirectory(Container + NamesDelegate + "gone\"}}", Servers);
            Assert.Equal(ActionResult.Failure, Run("2.3.0", out string sessionLog));
            Assert.Contains("This machine is not the delegate and the current delegate was not found by ID [gone]. The delegate must be upgraded first.", sessionLog);
            Assert.Single(dialogs);
        }

        /// <summary>
        /// The expected ids give the order: numbered GlobalSettings children beat the container,
        /// the highest number winning numerically (10 over 9, though "9" sorts after "10" as text);
        /// the container beats GarriRex; a child with version 6 or with unparsable JSON is skipped.
        /// </summary>
        [Theory]
        [InlineData("ten", Container + NamesDelegate + "garsavia\"}}", "CN=9," + GlobalSettings + NamesDelegate + "nine\"}}", "CN=10," + GlobalSettings + NamesDelegate + "ten\"}}")]
        [InlineData("garsavia", Container + NamesDelegate + "garsavia\"}}", GarriRex + NamesDelegate + "garrirex\"}}")]
        [InlineData("garrirex", GarriRex + NamesDelegate + "garrirex\"}}")]
        [InlineData("garsavia", Container + NamesDelegate + "garsavia\"}}", "CN=1," + GlobalSettings + "|{\"version\":6,\"general\":{\"delegateServerMachineId\":\"ten\"}}")]
        [InlineData("garsavia", Container + NamesDelegate + "garsavia\"}}", "CN=1," + GlobalSettings + "|{\"general\":")]
        [InlineData("top", Container + "|{" + Schema)]
        [InlineData("top", Container + "|{\"version\":1," + Schema)]
        [InlineData("monitoringPrime", Container + "|{\"version\":2," + Schema)]
        [InlineData("monitoringDelegate", Container + "|{\"version\":3," + Schema)]
        [InlineData("monitoringDelegate", Container + "|{\"version\":4," + Schema)]
        [InlineData("general", Container + "|{\"version\":5," + Schema)]
        public void TheDelegateIdComesFromTheNewestSourceThatNamesOne(string delegateId, params string[] entries)
        {
            // Every candidate id gets a server on 1.0, so whichever the action picks blocks 2.0.0
            // and is named in the message.
            StartDirectory(entries.Concat(new[] { "nine", "ten", "garsavia", "garrirex", "top", "monitoringPrime", "monitoringDelegate", "general" }.Select(id => Server(id, "1.0"))).ToArray());
            Assert.Equal(ActionResult.Failure, Run("2.0.0", out string sessionLog));
            Assert.Contains("because the delegate [" + delegateId + " 1.0] must be upgraded first.", sessionLog);
        }

        [Fact]
        public void AnErrorThatTheDirectoryReportsFails()
        {
            // A delegate id containing a comma; the case expects the directory-access message
            // rather than a missing-delegate one.
            StartDirectory(Container + NamesDelegate + "not,a dn\"}}");
            Assert.Equal(ActionResult.Failure, Run("2.3.0", out string sessionLog));
            Assert.Contains("There is an issue accessing Active Directory. See InstallerHelper.log for more information.", sessionLog);
        }
    }
}
