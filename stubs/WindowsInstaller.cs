// Stand-in for Windows Installer's DTF API (Microsoft.Deployment.WindowsInstaller): only what the
// custom action calls. The host program, Windows Installer, is not on these machines.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>
    /// The installer session: its properties by name, and its log, which goes to standard output.
    /// </summary>
    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// A property that was never set reads as an empty string, as Windows Installer's do.
        /// </summary>
        public string this[string property]
        {
            get { return properties.TryGetValue(property, out string value) ? value : string.Empty; }
            set { properties[property] = value; }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
