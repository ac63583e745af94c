// Stand-in for WMI (System.Management) off Windows. It is not WMI: the instances live in
// $STUB_MACHINE/wmi.xml, one element per instance, the element name being the class, the
// attribute Namespace (default root\cimv2) its namespace and every other attribute a property.
// Queries take the form SELECT * FROM Class [WHERE Prop = 'value'].
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// Simulates WMI over the XML file that Repository finds through STUB_MACHINE. Every query and
    /// every write reloads that file. Repository.Query picks elements by class, by namespace and by
    /// an optional equality test on one property. Put, Delete and InvokeMethod find the stored copy
    /// of the instance, change both it and the in-memory element, and save the file.
    /// </summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    /// <summary>
    /// The simulated machine's repository, read anew for each call.
    /// </summary>
    internal static class Repository
    {
        internal const string DefaultNamespace = @"root\cimv2";

        internal static string FilePath =>
            Path.Combine(Environment.GetEnvironmentVariable("STUB_MACHINE") ?? ".", "wmi.xml");

        internal static XDocument Load()
        {
            return File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("wmi"));
        }

        internal static string Normalize(string ns)
        {
            ns = (ns ?? DefaultNamespace).Replace('/', '\\');
            if (ns.StartsWith(@"\\"))
                ns = ns.Substring(ns.IndexOf('\\', 2) + 1);
            return ns.TrimEnd('\\');
        }

        internal static string NamespaceOf(XElement e) => Normalize((string)e.Attribute("Namespace") ?? DefaultNamespace);

        /// <summary>
        /// The instances of a class in a namespace. __NAMESPACE also lists the namespaces below it
        /// that some instance names. A namespace that no instance names does not exist.
        /// </summary>
        internal static List<ManagementObject> Query(XDocument doc, string ns, string className, string property, string value)
        {
            ns = Normalize(ns);
            var all = doc.Root.Elements().ToList();
            var names = all.Select(NamespaceOf).ToList();
            if (!string.Equals(ns, DefaultNamespace, StringComparison.OrdinalIgnoreCase)
                && !names.Any(n => string.Equals(n, ns, StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase)))
                throw new ManagementException("Invalid namespace");

            var found = all.Where(e => string.Equals(e.Name.LocalName, className, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(NamespaceOf(e), ns, StringComparison.OrdinalIgnoreCase))
                .Select(e => new ManagementObject(e)).ToList();
            if (string.Equals(className, "__NAMESPACE", StringComparison.OrdinalIgnoreCase))
            {
                var children = names.Where(n => n.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase))
                    .Select(n => n.Substring(ns.Length + 1).Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var child in children)
                    found.Add(new ManagementObject(new XElement("__NAMESPACE", new XAttribute("Name", child))));
            }
            if (property != null)
                found = found.Where(o => string.Equals(o[property]?.ToString(), value, StringComparison.OrdinalIgnoreCase)).ToList();
            return found;
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _owner = owner;
        }

        public PropertyData this[string name] => new PropertyData { Value = _owner[name] };
    }

    public class ManagementBaseObject : IDisposable
    {
        internal XElement Element;

        internal ManagementBaseObject(XElement element)
        {
            Element = element;
        }

        /// <summary>
        /// A property that the instance does not carry reads as null.
        /// </summary>
        public object this[string propertyName]
        {
            // A property the instance lacks reads as null in this stub, unlike System.Management,
            // which throws a ManagementException for an unknown property name.
            get => (string)Element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, propertyName, StringComparison.OrdinalIgnoreCase));
            set => Element.SetAttributeValue(propertyName, value?.ToString());
        }

        public object GetPropertyValue(string propertyName) => this[propertyName];

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        public void Dispose()
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ObjectGetOptions
    {
    }

    public class ConnectionOptions
    {
        /// <summary>
        /// This stub stores EnablePrivileges but never reads it, unlike System.Management, which
        /// enables the caller's privileges for the connection.
        /// </summary>
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path = null)
        {
            Path = Repository.Normalize(path);
        }

        internal string Path { get; private set; }

        public ConnectionOptions Options { get; } = new ConnectionOptions();
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public override string ToString() => Path;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XElement element) : base(element) { }

        /// <summary>
        /// The in-parameters of a method: a bag of properties.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(new XElement(methodName));
        }

        /// <summary>
        /// Stores the in-parameters and the method's name on the instance and saves the machine.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Update(e =>
            {
                foreach (var a in inParameters?.Element.Attributes() ?? Enumerable.Empty<XAttribute>())
                    e.SetAttributeValue(a.Name, a.Value);
                e.SetAttributeValue("Method", methodName);
            });
            return null;
        }

        /// <summary>
        /// Writes the instance to the machine; a new one is added.
        /// </summary>
        public ManagementPath Put()
        {
            var doc = Repository.Load();
            var stored = Find(doc);
            if (stored != null)
                stored.ReplaceWith(new XElement(Element));
            else
                doc.Root.Add(new XElement(Element));
            doc.Save(Repository.FilePath);
            return new ManagementPath($@"\\.\{Repository.NamespaceOf(Element)}:{Element.Name.LocalName}.Name=""{this["Name"]}""");
        }

        public void Delete()
        {
            Update(e => e.Remove());
        }

        private void Update(Action<XElement> change)
        {
            var doc = Repository.Load();
            var stored = Find(doc) ?? throw new ManagementException("Not found");
            change(stored);
            change(Element);
            doc.Save(Repository.FilePath);
        }

        /// <summary>
        /// The same instance in a freshly loaded repository: same class, namespace and properties.
        /// </summary>
        private XElement Find(XDocument doc)
        {
            return doc.Root.Elements().FirstOrDefault(e => e.Name == Element.Name
                && (this["Name"] != null ? Equals(this["Name"], (string)e.Attribute("Name")) && Repository.NamespaceOf(e) == Repository.NamespaceOf(Element)
                    : XNode.DeepEquals(e, Element)));
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string _className;

        public ManagementClass(string path) : this(new ManagementScope(), new ManagementPath(path), null) { }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(new XElement(path.Path))
        {
            _className = path.Path;
            Scope = scope;
        }

        public ManagementScope Scope { get; private set; }

        /// <summary>
        /// Get does nothing in this stub, while System.Management's Get binds to the class and
        /// fails if the class does not exist.
        /// </summary>
        public void Get()
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Repository.Query(Repository.Load(), Scope.Path, _className, null, null));
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(new XElement(_className, new XAttribute("Namespace", Scope.Path)));
        }
    }

    public class ManagementObjectCollection : ICollection, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public bool IsSynchronized => false;

        public object SyncRoot => this;

        public void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only SELECT * with at most one quoted equality condition parses here. Other WQL that
        /// System.Management accepts, such as property lists or AND, fails with Invalid query.
        /// </summary>
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'(.*)')?\s*$", RegexOptions.IgnoreCase);

        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) : this(null, queryString) { }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var m = Wql.Match(_query);
            if (!m.Success)
                throw new ManagementException("Invalid query");
            var property = m.Groups[2].Success ? m.Groups[2].Value : null;
            return new ManagementObjectCollection(Repository.Query(Repository.Load(), _scope, m.Groups[1].Value, property, m.Groups[3].Value));
        }

        public void Dispose()
        {
        }
    }
}
