// Stand-in for the .NET Framework's System.Management (WMI), which Mono does not implement.
// Answers queries and delivers events from the XML file named by WMI_REPOSITORY (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace System.Management
{
    public class ManagementScope
    {
        internal string Namespace;

        public ManagementScope(string path)
        {
            Namespace = path;
        }
    }

    public class ManagementPath
    {
        public string ClassName { get; set; }
        public string NamespacePath { get; set; }
    }

    public abstract class ManagementQuery
    {
        internal string QueryString;
    }

    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class WqlEventQuery : ManagementQuery
    {
        public WqlEventQuery(string query)
        {
            QueryString = query;
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        internal Dictionary<string, PropertyData> Items = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        // A property the entry does not hold reads as null, as an unset property of the class does.
        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData data;
                return Items.TryGetValue(propertyName, out data) ? data : new PropertyData();
            }
        }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        // The entry's properties are read with the query; nothing more to load.
        public void Get()
        {
        }
    }

    public class ManagementClass : ManagementObject
    {
        private ManagementPath m_path;

        public ManagementClass(ManagementPath path)
        {
            m_path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Repository.Select("instance", m_path.NamespacePath, "SELECT * FROM " + m_path.ClassName));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private List<ManagementObject> m_items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            m_items = items;
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private string m_namespace;
        private string m_query;

        public ManagementObjectSearcher(string queryString)
            : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_namespace = scope.Namespace;
            m_query = query.QueryString;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Repository.Select("instance", m_namespace, m_query));
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private string m_namespace;
        private string m_query;
        private int m_nDelivered;
        private ManualResetEvent m_stop;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            m_namespace = scope.Namespace;
            m_query = query.QueryString;
        }

        public void Start()
        {
            Repository.Select("event", m_namespace, m_query);
            m_stop = new ManualResetEvent(false);
            ManualResetEvent stop = m_stop;
            Thread thread = new Thread(() => Watch(stop));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            if (m_stop != null)
            {
                m_stop.Set();
            }
        }

        // Each matching <event> entry is delivered once, in file order; the file is read again every 100 ms.
        private void Watch(ManualResetEvent stop)
        {
            do
            {
                List<ManagementObject> events = Repository.Select("event", m_namespace, m_query);
                for (; m_nDelivered < events.Count && !stop.WaitOne(0); m_nDelivered++)
                {
                    EventArrivedEventHandler handler = EventArrived;
                    if (handler != null)
                    {
                        handler(this, new EventArrivedEventArgs(events[m_nDelivered]));
                    }
                }
            }
            while (!stop.WaitOne(100));
        }
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(string message)
            : base(message)
        {
            ErrorInformation = new ManagementBaseObject();
            ErrorInformation.Properties.Items["Description"] = new PropertyData { Value = message };
        }

        public ManagementBaseObject ErrorInformation { get; private set; }
    }

    internal static class Repository
    {
        private static readonly Regex s_query = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|(\S+)))?\s*$",
            RegexOptions.IgnoreCase);

        // The entries of one kind ("instance" or "event") in the namespace that the query selects.
        internal static List<ManagementObject> Select(string kind, string nameSpace, string query)
        {
            Match match = s_query.Match(query ?? "");
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string sClass = match.Groups[1].Value;
            string sProperty = match.Groups[2].Success ? match.Groups[2].Value : null;
            string sValue = match.Groups[3].Value + match.Groups[4].Value + match.Groups[5].Value;

            List<ManagementObject> result = new List<ManagementObject>();
            string sFile = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(sFile) || !File.Exists(sFile))
            {
                return result;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(sFile);
            foreach (XmlElement entry in doc.DocumentElement.SelectNodes(kind))
            {
                if (!string.Equals(TrimServer(entry.GetAttribute("namespace")), TrimServer(nameSpace), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(entry.GetAttribute("class"), sClass, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ManagementObject mo = new ManagementObject();
                foreach (XmlElement property in entry.SelectNodes("property"))
                {
                    mo.Properties.Items[property.GetAttribute("name")] = new PropertyData { Value = ParseValue(property) };
                }
                object value = mo[sProperty ?? ""];
                if (sProperty == null || (value != null && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), sValue, StringComparison.OrdinalIgnoreCase)))
                {
                    result.Add(mo);
                }
            }
            return result;
        }

        // \\.\root\WMI and \\localhost\root\cimv2 name the namespaces root\WMI and root\cimv2 of this machine.
        private static string TrimServer(string path)
        {
            path = path ?? "";
            if (path.StartsWith(@"\\"))
            {
                int i = path.IndexOf('\\', 2);
                path = i < 0 ? "" : path.Substring(i + 1);
            }
            return path;
        }

        private static object ParseValue(XmlElement property)
        {
            string sText = property.InnerText;
            switch (property.GetAttribute("type").ToLowerInvariant())
            {
                case "bytes":
                    string sHex = Regex.Replace(sText, @"\s+", "");
                    byte[] abyData = new byte[sHex.Length / 2];
                    for (int i = 0; i < abyData.Length; i++)
                    {
                        abyData[i] = Convert.ToByte(sHex.Substring(2 * i, 2), 16);
                    }
                    return abyData;
                case "uint32":
                    return UInt32.Parse(sText, CultureInfo.InvariantCulture);
                default:
                    return sText;
            }
        }
    }
}
