using System;
using System.IO;
using InstallerPrerequisites;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace InstallerPrerequisites.Tests
{
    /// <summary>
    /// Runs the custom action as Windows Installer does, and reads what it says in the session log
    /// (standard output) and in InstallerHelper.log.
    /// </summary>
    public class CustomActionsTests
    {
        private const string ProductName = "Garsavia for Active Directory";
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Garsavia\Garsavia for Active Directory\Logs\InstallerHelper.log");

        private static ActionResult Run(string productVersion, out string sessionLog)
        {
            var session = new Session();
            session["ProductName"] = ProductName;
            session["ProductVersion"] = productVersion;
            TextWriter standardOutput = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return CustomActions.EnsureInstallOrUpgradeOnDelegateFirst(session);
            }
            finally
            {
                Console.SetOut(standardOutput);
                sessionLog = output.ToString();
            }
        }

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
                Environment.SetEnvironmentVariable("WMI_PRODUCT_TYPE", null);
            }
            Assert.Equal(ActionResult.Failure, result);
            Assert.Contains("Unable to validate version compatibility of delegate machine. See InstallerHelper.log for more information.", sessionLog);
            Assert.Matches(@"Exception.*\n\s+at ", File.ReadAllText(LogFile));
        }
    }
}
