// Stand-in for WMI (System.Management), which Mono does not implement. It serves only the
// Win32_NetworkAdapterConfiguration class, from the tab-separated table adapters.txt beside the
// program: SettingID, Description, IPEnabled, DefaultIPGateway, DNSServerSearchOrder (lists
// comma-separated, empty for none). The table is read on each query and written back when a
// method changes a row.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(
            @"^SELECT \* FROM Win32_NetworkAdapterConfiguration(?: WHERE (\w+) = (TRUE|FALSE|'((?:[^'\\]|\\.)*)'))?$",
            RegexOptions.IgnoreCase);
        private string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            Match m = Wql.Match(query);
            if (!m.Success) throw new NotSupportedException("WMI stand-in cannot run: " + query);
            // A quoted value has its WQL escapes undone; TRUE and FALSE compare as bools.
            object wanted = null;
            if (m.Groups[1].Success)
                wanted = m.Groups[3].Success
                    ? (object)Regex.Replace(m.Groups[3].Value, @"\\(.)", "$1")
                    : string.Compare(m.Groups[2].Value, "TRUE", true) == 0;
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (string[] row in AdapterTable.Read())
            {
                ManagementObject o = new ManagementObject(row);
                if (wanted == null || wanted.Equals(o[m.Groups[1].Value])) found.Add(o);
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private List<ManagementObject> items;

        public ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        private string[] row;

        public ManagementObject(string[] row) { this.row = row; }

        public object this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case "SettingID": return row[0];
                    case "Description": return row[1];
                    case "IPEnabled": return string.Compare(row[2], "TRUE", true) == 0;
                    case "DefaultIPGateway": return AdapterTable.List(row[3]);
                    case "DNSServerSearchOrder": return AdapterTable.List(row[4]);
                    default: throw new NotSupportedException("No such property: " + propertyName);
                }
            }
        }

        // SetDNSServerSearchOrder, the only instance method served, stores its first argument as
        // this adapter's DNS list.
        public object InvokeMethod(string methodName, object[] args)
        {
            string[] servers;
            if (methodName == "SetDNSServerSearchOrder") servers = (string[])args[0];
            else throw new NotSupportedException("No such method: " + methodName);
            List<string[]> table = AdapterTable.Read();
            foreach (string[] r in table)
                if (r[0] == row[0]) r[4] = servers == null ? "" : string.Join(",", servers);
            AdapterTable.Write(table);
            return (uint)0;
        }

        public void Dispose() { }
    }

    internal static class AdapterTable
    {
        public static string Path
        {
            get { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adapters.txt"); }
        }

        public static List<string[]> Read()
        {
            List<string[]> table = new List<string[]>();
            foreach (string line in File.ReadAllLines(Path, Encoding.UTF8))
            {
                if (line.Trim().Length == 0) continue;
                string[] cells = line.Split('\t');
                Array.Resize(ref cells, 5);
                for (int i = 0; i < 5; i++) if (cells[i] == null) cells[i] = "";
                table.Add(cells);
            }
            return table;
        }

        public static void Write(List<string[]> table)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string[] r in table) sb.Append(string.Join("\t", r)).Append('\n');
            File.WriteAllText(Path, sb.ToString(), new UTF8Encoding(false));
        }

        // WMI gives list properties as string[], or null when the list is empty.
        public static string[] List(string cell)
        {
            return cell.Length == 0 ? null : cell.Split(',');
        }
    }
}
