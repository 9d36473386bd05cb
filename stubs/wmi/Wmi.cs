// Stand-in for Windows WMI (System.Management) on Linux under Mono; not used on Windows.
// Mono's own System.Management throws NotImplementedException. This assembly, built with the same
// name and version and put next to symeria.exe, is loaded instead. It has only the members src/
// uses, and answers their "SELECT a,b FROM Class [WHERE p=v OR ...]" queries from this machine's
// /proc, /sys and /etc (Machine.cs). A class this machine has no source for returns no rows.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Props;

        internal ManagementBaseObject(Dictionary<string, object> props) { Props = props; }

        /// <summary>The property's value (null when the row has none or the query did not select it).</summary>
        public object this[string propertyName]
        {
            get { object v; return Props.TryGetValue(propertyName, out v) ? v : null; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> props) : base(props) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows) { this.rows = rows; }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(rows); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> rows;
            private int i = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> rows) { this.rows = rows; }

            public ManagementBaseObject Current { get { return rows[i]; } }

            object IEnumerator.Current { get { return Current; } }

            public bool MoveNext() { return ++i < rows.Count; }

            public void Reset() { i = -1; }

            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Term = new Regex(@"^\s*(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|(\S+))\s*$");
        private readonly string scope, query;

        public ManagementObjectSearcher(string queryString) : this(null, queryString) { }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            query = queryString;
        }

        /// <summary>Runs the query now; the rows carry only the selected properties (all for *).</summary>
        public ManagementObjectCollection Get()
        {
            Match m = Wql.Match(query ?? "");
            if (!m.Success) throw new ArgumentException("Invalid query: " + query);
            string ns = (scope ?? @"root\cimv2").Replace('/', '\\').ToLowerInvariant();
            // "\\server\root\wmi" and "\\.\root\wmi" name the same namespace as "root\wmi".
            if (ns.StartsWith(@"\\")) ns = ns.Substring(ns.IndexOf('\\', 2) + 1);
            string[] select = m.Groups[1].Value.Split(',');
            string where = m.Groups[3].Success ? m.Groups[3].Value : null;
            var result = new List<ManagementBaseObject>();
            foreach (Dictionary<string, object> row in Machine.Rows(ns, m.Groups[2].Value.ToLowerInvariant()))
            {
                if (where != null && !Matches(row, where)) continue;
                var props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string s in select)
                {
                    string p = s.Trim();
                    if (p == "*") { foreach (KeyValuePair<string, object> kv in row) props[kv.Key] = kv.Value; }
                    else { object v; row.TryGetValue(p, out v); props[p] = v; }
                }
                result.Add(new ManagementObject(props));
            }
            return new ManagementObjectCollection(result);
        }

        /// <summary>WHERE of "Prop=Value" terms joined by AND/OR (AND binds tighter), compared as WQL does, case-insensitively.</summary>
        private static bool Matches(Dictionary<string, object> row, string where)
        {
            foreach (string any in Regex.Split(where, @"\s+OR\s+", RegexOptions.IgnoreCase))
            {
                bool all = true;
                foreach (string t in Regex.Split(any, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match m = Term.Match(t);
                    object v;
                    if (!m.Success || !row.TryGetValue(m.Groups[1].Value, out v) || v == null) { all = false; break; }
                    string want = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
                    if (!string.Equals(v.ToString(), want, StringComparison.OrdinalIgnoreCase)) { all = false; break; }
                }
                if (all) return true;
            }
            return false;
        }

        public void Dispose() { }
    }
}
