// Stand-in for ADSI's LDAP provider (System.DirectoryServices): only what the custom action
// calls. A serverless path goes to the directory server that the environment variable LDAPURI
// names (stubs/ad/start starts one), and Novell.Directory.Ldap does the LDAP work. An error that
// the server reports is thrown as DirectoryServicesCOMException; a server that cannot be reached
// throws Novell's LdapException, as ADSI throws a COMException.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    /// <summary>
    /// Reads each path's distinguished name over a connection that Run opens and closes per call;
    /// Properties caches the entry read, which the collection classes wrap.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private readonly string distinguishedName;
        private LdapEntry entry;

        public DirectoryEntry(string path)
        {
            distinguishedName = path.Substring("LDAP://".Length);
            if (string.Equals(distinguishedName, "rootDSE", StringComparison.OrdinalIgnoreCase))
            {
                distinguishedName = string.Empty; // the root DSE's DN
            }
        }

        private DirectoryEntry(LdapEntry entry)
        {
            this.entry = entry;
            distinguishedName = entry.DN;
        }

        public PropertyCollection Properties => new PropertyCollection(entry ?? (entry = Run(connection => connection.Read(distinguishedName))));

        public IEnumerable<DirectoryEntry> Children => Run(connection =>
        {
            var children = new List<DirectoryEntry>();
            LdapSearchResults results = connection.Search(distinguishedName, LdapConnection.SCOPE_ONE, "(objectClass=*)", null, false);
            while (results.hasMore())
            {
                children.Add(new DirectoryEntry(results.next()));
            }
            return children;
        });

        public static bool Exists(string path)
        {
            try
            {
                return new DirectoryEntry(path).Properties != null;
            }
            catch (DirectoryServicesCOMException ex) when (((LdapException)ex.InnerException).ResultCode == LdapException.NO_SUCH_OBJECT)
            {
                return false;
            }
        }

        /// <summary>
        /// Empty in this stub, as each Run closes its own connection; the real DirectoryEntry
        /// releases its bound ADSI object here.
        /// </summary>
        public void Dispose()
        {
        }

        private static T Run<T>(Func<LdapConnection, T> operation)
        {
            var server = new LdapUrl(Environment.GetEnvironmentVariable("LDAPURI")
                ?? throw new InvalidOperationException("LDAPURI names no directory server."));
            var connection = new LdapConnection();
            try
            {
                connection.Connect(server.Host, server.Port);
                return operation(connection);
            }
            catch (LdapException ex) when (ex.ResultCode < LdapException.OTHER) // from 80 up, the client's own errors
            {
                throw new DirectoryServicesCOMException(ex.Message, ex);
            }
            finally
            {
                connection.Disconnect();
            }
        }
    }

    public class PropertyCollection
    {
        private readonly LdapEntry entry;

        internal PropertyCollection(LdapEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(entry.getAttribute(propertyName));
    }

    public class PropertyValueCollection
    {
        private readonly LdapAttribute attribute;

        internal PropertyValueCollection(LdapAttribute attribute)
        {
            this.attribute = attribute;
        }

        /// <summary>
        /// Gives strings, several as string[], unlike the real class, which gives schema-typed
        /// values and object[] for several.
        /// </summary>
        public object Value => attribute == null ? null : attribute.size() == 1 ? attribute.StringValue : (object)attribute.StringValueArray;
    }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
