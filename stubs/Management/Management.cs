// Stand-in for System.Management: NOT WMI, only the members that Catalog calls, so the program
// runs under Mono off Windows (whose System.Management throws NotImplementedException). It answers
// MSFT_Disk from the machine file named by the setting STANDIN_MACHINE (see stubs/kernel32), one
// instance per "disk <number> <size> <sector> <boot,system,readonly or -> <serial> <name...>" line;
// Size is that of the disk's image when the kernel32 stand-in has made it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;
        internal ManagementBaseObject(Dictionary<string, object> values) { properties = values; }
        public object this[string name] { get { return properties[name]; } }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> found) { items = found; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string scope, query;

        public ManagementObjectSearcher(string scope, string query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>Only "SELECT * FROM MSFT_Disk" in root\Microsoft\Windows\Storage has an answer.</summary>
        public ManagementObjectCollection Get()
        {
            if (!string.Equals(scope, @"root\Microsoft\Windows\Storage", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(query, "SELECT * FROM MSFT_Disk", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Neznámý dotaz: " + scope + " " + query);
            var found = new List<ManagementBaseObject>();
            string machine = Environment.GetEnvironmentVariable("STANDIN_MACHINE");
            if (string.IsNullOrEmpty(machine)) return new ManagementObjectCollection(found);
            foreach (string line in File.ReadAllLines(machine))
            {
                string[] word = line.Split(new[] { ' ', '\t' }, 7, StringSplitOptions.RemoveEmptyEntries);
                if (word.Length < 7 || word[0] != "disk") continue;
                string image = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(machine)), "disk" + word[1] + ".img");
                var flags = new List<string>(word[4].Split(','));
                found.Add(new ManagementBaseObject(new Dictionary<string, object>
                {
                    { "Number", uint.Parse(word[1]) },
                    { "Size", File.Exists(image) ? (ulong)new FileInfo(image).Length : Bytes(word[2]) },
                    { "LogicalSectorSize", uint.Parse(word[3]) },
                    { "IsBoot", flags.Contains("boot") },
                    { "IsSystem", flags.Contains("system") },
                    { "IsReadOnly", flags.Contains("readonly") },
                    { "SerialNumber", word[5] },
                    { "FriendlyName", word[6].Trim() }
                }));
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>"512M" is 536870912: K, M and G count in 1024s.</summary>
        static ulong Bytes(string size)
        {
            int shift = "KMG".IndexOf(char.ToUpperInvariant(size[size.Length - 1])) + 1;
            return ulong.Parse(shift > 0 ? size.Substring(0, size.Length - 1) : size) << (10 * shift);
        }

        public void Dispose() { }
    }
}
