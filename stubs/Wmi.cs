// Stand-in for System.Management (WMI), which this machine lacks: Mono's copy throws
// NotImplementedException. It answers from a JSON file of WMI objects named by the
// environment variable WMI_REPOSITORY, shaped {"root\\cimv2": {"Win32_Printer": [{...}]}};
// none set, or no file, means no objects. Every change is written back to the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        internal readonly string Path;
        public ManagementScope(string path) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string query) { Text = query; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string ns, query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.Text) { }
        public ManagementObjectSearcher(string ns, string query) { this.ns = ns; this.query = query; }

        // SELECT ... FROM Class [WHERE Prop = 'text' | WHERE Prop <> number]
        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(=|<>)\s*(?:'([^']*)'|(-?[\d.]+)))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query");
            var repo = Repository.Load();
            var found = new List<ManagementObject>();
            foreach (var o in repo.Objects(ns, m.Groups[1].Value))
            {
                if (m.Groups[2].Success)
                {
                    object v = o.ContainsKey(m.Groups[2].Value) ? o[m.Groups[2].Value] : null;
                    if (v == null) continue;
                    bool match = m.Groups[4].Success
                        ? string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), m.Groups[4].Value, StringComparison.OrdinalIgnoreCase)
                        : Convert.ToDouble(v, CultureInfo.InvariantCulture) == double.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);
                    if (match != (m.Groups[3].Value == "=")) continue;
                }
                found.Add(new ManagementObject(repo, ns, m.Groups[1].Value, o));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Props;
        internal ManagementBaseObject(Dictionary<string, object> props) { Props = props; }

        /// <summary>
        /// A name the object lacks reads as null in this stub and writing one adds it, unlike
        /// System.Management, which throws a ManagementException for a property that is not
        /// defined.
        /// </summary>
        public object this[string name]
        {
            get { object v; return Props.TryGetValue(name, out v) ? v : null; }
            set { Props[name] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal readonly Repository Repo;
        internal readonly string Ns, Class;

        internal ManagementObject(Repository repo, string ns, string cls, Dictionary<string, object> props) : base(props)
        {
            Repo = repo; Ns = ns; Class = cls;
        }

        /// <summary>
        /// Put returns nothing in this stub, while System.Management's Put returns the
        /// ManagementPath of the saved object.
        /// </summary>
        public void Put() { Repo.Save(); }

        public void Delete()
        {
            Repo.Objects(Ns, Class).Remove(Props);
            Repo.Save();
        }

        /// <summary>
        /// Only SetDefaultPrinter and Resume work in this stub and each returns 0, whereas
        /// System.Management runs whatever method the WMI class defines and returns that method's
        /// own return value.
        /// </summary>
        public object InvokeMethod(string method, object[] args)
        {
            if (method == "SetDefaultPrinter")
                foreach (var o in Repo.Objects(Ns, Class)) o["Default"] = ReferenceEquals(o, Props);
            else if (method == "Resume")
                Props["PrinterState"] = Convert.ToInt64(this["PrinterState"] ?? 0) & ~1L;
            else throw new ManagementException("Method not found: " + method);
            Repo.Save();
            return 0u;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string ns, string cls, object options) : base(Repository.Load(), ns, cls, new Dictionary<string, object>()) { }

        /// <summary>
        /// Any method name gets an empty parameter object in this stub, whereas System.Management
        /// fills it with the method's declared input parameters.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string method) { return new ManagementBaseObject(new Dictionary<string, object>()); }

        // "Set" writes the given properties onto the class's one instance.
        public ManagementBaseObject InvokeMethod(string method, ManagementBaseObject input, object options)
        {
            if (method != "Set") throw new ManagementException("Method not found: " + method);
            var list = Repo.Objects(Ns, Class);
            if (list.Count == 0) list.Add(new Dictionary<string, object>());
            foreach (var kv in input.Props) list[0][kv.Key] = kv.Value;
            Repo.Save();
            return new ManagementBaseObject(new Dictionary<string, object> { { "ReturnValue", 0u } });
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public static class ManagementDateTimeConverter
    {
        // yyyyMMddHHmmss.ffffff+UUU, where UUU is the offset from UTC in minutes.
        public static DateTime ToDateTime(string dmtf)
        {
            if (dmtf == null || dmtf.Length != 25 || (dmtf[21] != '+' && dmtf[21] != '-'))
                throw new ArgumentOutOfRangeException("dmtf");
            var local = DateTime.ParseExact(dmtf.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtf.Substring(22, 3), CultureInfo.InvariantCulture) * (dmtf[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }

    // The JSON file, read afresh for each query.
    internal class Repository
    {
        readonly string file;
        readonly Dictionary<string, object> doc;

        Repository(string file, Dictionary<string, object> doc) { this.file = file; this.doc = doc; }

        internal static Repository Load()
        {
            string f = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            Dictionary<string, object> d = null;
            if (!string.IsNullOrEmpty(f) && File.Exists(f)) d = Json.Read(File.ReadAllText(f)) as Dictionary<string, object>;
            return new Repository(d == null ? null : f, d ?? new Dictionary<string, object>());
        }

        // The live list of a class's objects; namespace and class names match without case.
        internal List<Dictionary<string, object>> Objects(string ns, string cls)
        {
            var space = doc[Key(doc, ns)] as Dictionary<string, object>;
            if (space == null) doc[Key(doc, ns)] = space = new Dictionary<string, object>();
            string key = Key(space, cls);
            var list = space[key] as List<Dictionary<string, object>>;
            if (list == null) space[key] = list = ((IEnumerable)space[key] ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
            return list;
        }

        static string Key(Dictionary<string, object> d, string name)
        {
            string key = d.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (key == null) d[key = name] = null;
            return key;
        }

        internal void Save()
        {
            if (file != null) File.WriteAllText(file, Json.Write(doc));
        }
    }
}
