// Stand-in for the IIS 6 metabase through System.DirectoryServices: an IIS://<host>/W3SVC/... path is
// the key /LM/W3SVC/... of the MetaBase.xml that the environment variable IIS_METABASE names, where
// each key is one element with its path in the Location attribute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        private readonly MetaBase metaBase;
        private readonly string key;

        public DirectoryEntry(string path) : this(MetaBase.Load(), path)
        {
        }

        private DirectoryEntry(MetaBase metaBase, string path)
        {
            this.metaBase = metaBase;
            Path = path;
            key = "/LM" + Regex.Match(path, "^IIS://[^/]*(/.*)?$", RegexOptions.IgnoreCase).Groups[1].Value.TrimEnd('/');
        }

        public string Path { get; private set; }

        public string Name
        {
            get { return key.Substring(key.LastIndexOf('/') + 1); }
        }

        public string SchemaClassName
        {
            // A path with no key gives null here, and Properties then reads as empty;
            // System.DirectoryServices throws a COMException once it binds to a path that does not
            // exist.
            get { return Element == null ? null : Element.Name.LocalName; }
        }

        /// <summary>The keys one level below this one.</summary>
        public DirectoryEntries Children
        {
            get
            {
                string prefix = key + "/";
                return new DirectoryEntries(metaBase.Keys
                    .Select(element => (string)element.Attribute("Location"))
                    .Where(location => location.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && location.IndexOf('/', prefix.Length) < 0)
                    .Select(location => new DirectoryEntry(metaBase, Path + "/" + location.Substring(prefix.Length)))
                    .ToList());
            }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(Element); }
        }

        public void CommitChanges()
        {
            metaBase.Save();
        }

        public void Close()
        {
        }

        private XElement Element
        {
            get { return metaBase.Keys.FirstOrDefault(element => string.Equals((string)element.Attribute("Location"), key, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly IList entries;

        internal DirectoryEntries(IList entries)
        {
            this.entries = entries;
        }

        public IEnumerator GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }

    internal class MetaBase
    {
        private readonly string path;
        private readonly XDocument document;

        private MetaBase(string path)
        {
            this.path = path;
            // Without normalization the line breaks that part a multi-valued property's values stay.
            using (XmlTextReader reader = new XmlTextReader(path) { Normalization = false })
                document = XDocument.Load(reader);
        }

        public static MetaBase Load()
        {
            string path = Environment.GetEnvironmentVariable("IIS_METABASE");
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("IIS_METABASE does not name a MetaBase.xml file");
            return new MetaBase(path);
        }

        public IEnumerable<XElement> Keys
        {
            get { return document.Descendants().Where(element => element.Attribute("Location") != null); }
        }

        public void Save()
        {
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.None };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
                document.Save(writer);
        }
    }
}
