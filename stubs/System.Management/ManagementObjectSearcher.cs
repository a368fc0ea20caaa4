// Stand-in for Windows' WMI, which no other system has: only what SerialHelper calls.
// The machine's Plug and Play device names come from the environment variable PNP_ENTITIES,
// separated by ';' (unset: no devices); a query's "Name like '...'" keeps those that match.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            this.query = queryString;
        }

        public List<ManagementBaseObject> Get()
        {
            string names = Environment.GetEnvironmentVariable("PNP_ENTITIES") ?? "";
            Match like = Regex.Match(this.query, @"\bName\s+like\s+'([^']*)'", RegexOptions.IgnoreCase);
            string pattern = like.Success ? like.Groups[1].Value : "%";
            // WQL's LIKE: '%' is any run of characters, '_' any one, case ignored.
            Regex match = new Regex("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
            return names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(name => match.IsMatch(name))
                .Select(name => new ManagementBaseObject(name))
                .ToList();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        public Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();

        internal ManagementBaseObject(string name)
        {
            this.Properties["Name"] = new PropertyData { Value = name };
        }
    }

    public class PropertyData
    {
        public object Value;
    }
}
