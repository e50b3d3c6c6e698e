// Stand-in for WMI's System.Management, which Mono does not implement. It answers the WQL queries
// that TalvaFen sends for Win32_Printer and Win32_TCPIPPrinterPort from the registry keys where the
// Windows print spooler keeps its printers and Standard TCP/IP ports, and writes ports back there.
// Only the members that TalvaFen calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        // SELECT <properties> FROM <class> [WHERE Name='<value>'], with '' standing for a quote.
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+Name\s*=\s*'(?<name>(?:[^']|'')*)')?\s*$",
            RegexOptions.IgnoreCase);
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Wql.Match(query);
            if (!match.Success) throw new ArgumentException("Invalid query: " + query);
            string className = match.Groups["class"].Value;
            string name = match.Groups["name"].Success ? match.Groups["name"].Value.Replace("''", "'") : null;
            List<string> selected = new List<string>();
            foreach (string prop in match.Groups["props"].Value.Split(','))
                selected.Add(prop.Trim());

            List<ManagementObject> found = new List<ManagementObject>();
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(ManagementObject.ClassKeys[className]))
            {
                if (root != null)
                {
                    foreach (string keyName in root.GetSubKeyNames())
                    {
                        using (RegistryKey key = root.OpenSubKey(keyName))
                        {
                            ManagementObject obj = ManagementObject.Read(className, key, keyName);
                            if (name == null || name.Equals((string)obj["Name"], StringComparison.OrdinalIgnoreCase))
                                found.Add(obj.Select(selected));
                        }
                    }
                }
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike System.Management, which releases the WMI
        /// objects it holds.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObject
    {
        internal static readonly Dictionary<string, string> ClassKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Win32_Printer", @"SYSTEM\CurrentControlSet\Control\Print\Printers" },
            { "Win32_TCPIPPrinterPort", @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports" }
        };

        private readonly string className;
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string className)
        {
            this.className = className;
        }

        public object this[string propertyName]
        {
            // An unknown property name gives null in this stub, unlike System.Management, which
            // throws a ManagementException.
            get { object value; properties.TryGetValue(propertyName, out value); return value; }
            set { properties[propertyName] = value; }
        }

        internal static ManagementObject Read(string className, RegistryKey key, string keyName)
        {
            ManagementObject obj = new ManagementObject(className);
            // Mono keeps key names in lower case, so each key keeps its real name in its Name value.
            obj["Name"] = key.GetValue("Name") ?? keyName;
            if (className.Equals("Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                int attributes = (int)key.GetValue("Attributes", 0);
                obj["PortName"] = key.GetValue("Port");
                obj["Default"] = (attributes & 0x4) != 0;
                obj["WorkOffline"] = (attributes & 0x400) != 0;
            }
            else
            {
                obj["HostAddress"] = key.GetValue("HostName");
                obj["PortNumber"] = key.GetValue("PortNumber");
                obj["Protocol"] = key.GetValue("Protocol");
                obj["SNMPEnabled"] = (int)key.GetValue("SNMP Enabled", 0) != 0;
            }
            return obj;
        }

        internal ManagementObject Select(List<string> selected)
        {
            if (!selected.Contains("*"))
            {
                foreach (string prop in new List<string>(properties.Keys))
                    if (!selected.Exists(s => s.Equals(prop, StringComparison.OrdinalIgnoreCase)))
                        properties.Remove(prop);
            }
            return this;
        }

        /// <summary>
        /// Writes a Standard TCP/IP port to its registry key, creating the key for a new port. Only
        /// the properties this instance holds are written.
        /// </summary>
        public void Put()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ClassKeys[className] + "\\" + this["Name"]))
            {
                foreach (KeyValuePair<string, object> prop in properties)
                {
                    if (prop.Value == null) continue;
                    string valueName = prop.Key == "HostAddress" ? "HostName" : prop.Key == "SNMPEnabled" ? "SNMP Enabled" : prop.Key;
                    key.SetValue(valueName, prop.Value is bool ? ((bool)prop.Value ? 1 : 0) : prop.Value);
                }
            }
        }
    }

    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObject CreateInstance() => new ManagementObject(className);
    }
}
