// Stand-in for System.Management (WMI), which answers only on Windows: an in-memory repository of
// WMI class instances. By default it holds one Win32_Processor, a Core i5; other classes are empty.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a "select * from Class" query against the repository.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            this.className = Regex.Match(queryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectSearcher(string scope, string queryString)
            : this(queryString)
        {
        }

        public IEnumerable<ManagementObject> Get()
        {
            return WmiRepository.Instances(this.className).Select(properties => new ManagementObject(properties)).ToList();
        }
    }

    /// <summary>
    /// One WMI instance: its properties by name.
    /// </summary>
    public class ManagementObject
    {
        private readonly IDictionary<string, object> properties;

        internal ManagementObject(IDictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return this.properties[propertyName]; }
        }
    }

    /// <summary>
    /// The instances of each WMI class.
    /// </summary>
    internal static class WmiRepository
    {
        private static readonly Dictionary<string, List<IDictionary<string, object>>> classes =
            new Dictionary<string, List<IDictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);

        static WmiRepository()
        {
            Reset();
        }

        internal static void Reset()
        {
            lock (classes)
            {
                classes.Clear();
            }
            SetProcessor("Intel(R) Core(TM) i5-3470 CPU @ 3.20GHz", "BFEBFBFF000306A9");
        }

        internal static void SetProcessor(string name, string processorId)
        {
            lock (classes)
            {
                classes["Win32_Processor"] = new List<IDictionary<string, object>>
                {
                    new Dictionary<string, object> { { "Name", name }, { "ProcessorId", processorId } }
                };
            }
        }

        internal static List<IDictionary<string, object>> Instances(string className)
        {
            lock (classes)
            {
                List<IDictionary<string, object>> instances;
                return classes.TryGetValue(className, out instances) ? instances.ToList() : new List<IDictionary<string, object>>();
            }
        }
    }
}
