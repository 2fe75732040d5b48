// Stand-in for WMI (System.Management): only what the custom action calls. It answers
// Win32_OperatingSystem's ProductType from the environment variable WMI_PRODUCT_TYPE
// (1, a workstation, where it is unset; 2 is a domain controller).
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        internal string QueryString { get; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    /// <summary>
    /// The instances that a search found. Disposing it releases nothing here.
    /// </summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// The instances of the class that the query selects from; this stand-in knows only
        /// Win32_OperatingSystem, and finds none of any other class.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var managementObjects = new ManagementObjectCollection();
            if (query.QueryString.EndsWith(" FROM Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                string productType = Environment.GetEnvironmentVariable("WMI_PRODUCT_TYPE");
                managementObjects.Add(new ManagementObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "ProductType", string.IsNullOrEmpty(productType) ? 1 : int.Parse(productType) }
                }));
            }
            return managementObjects;
        }

        /// <summary>
        /// Releases nothing here; the searcher holds no connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
