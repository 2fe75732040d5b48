// Plays msiexec's part: makes a session with the product's name and version, calls the custom
// action, and prints its result.
// Usage: mono Example.exe "<ProductName>" <ProductVersion>
using System;
using InstallerPrerequisites;
using Microsoft.Deployment.WindowsInstaller;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var session = new Session();
            session["ProductName"] = args[0];
            session["ProductVersion"] = args[1];
            Console.WriteLine(CustomActions.EnsureInstallOrUpgradeOnDelegateFirst(session));
        }
    }
}
