// Stand-in for IIS's configuration API: sections and elements of a configuration file.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Configuration
    {
        private readonly XElement root;

        internal Configuration(XDocument document)
        {
            root = document.Root;
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return new ConfigurationSection(Descend(root, sectionPath));
        }

        /// <summary>The section under location[@path], made when absent.</summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement location = root.Elements("location").FirstOrDefault(element => (string)element.Attribute("path") == locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                root.Add(location);
            }
            return new ConfigurationSection(Descend(location, sectionPath));
        }

        public void RemoveLocationPath(string locationPath)
        {
            root.Elements("location").Where(element => (string)element.Attribute("path") == locationPath).Remove();
        }

        internal static XElement Descend(XElement element, string path)
        {
            // Missing elements on the path are made here, so any section or collection name works;
            // IIS throws for a name its schema does not define.
            foreach (string name in path.Split('/'))
            {
                XElement child = element.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    element.Add(child);
                }
                element = child;
            }
            return element;
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }

        public object this[string attributeName]
        {
            // Every value comes back as the attribute's text, or null when absent; IIS gives the
            // schema's type and default, such as a bool, and throws for a name its schema lacks.
            get { return (string)Element.Attribute(attributeName); }
            set
            {
                string text = value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
                Element.SetAttributeValue(attributeName, text);
            }
        }

        public ConfigurationElementCollection GetCollection(string collectionName)
        {
            return new ConfigurationElementCollection(Configuration.Descend(Element, collectionName));
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement
    {
        internal ConfigurationElementCollection(XElement element) : base(element)
        {
        }

        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement(new XElement(elementTagName));
        }

        public void AddAt(int index, ConfigurationElement element)
        {
            XElement[] items = Element.Elements().ToArray();
            if (index < items.Length)
                items[index].AddBeforeSelf(element.Element);
            else
                Element.Add(element.Element);
        }
    }

    public class ConfigurationAttribute
    {
        internal ConfigurationAttribute(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
