// Stand-in for IIS's configuration API: sites and their bindings in applicationHost.config.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Started,
        Stopped
    }

    public class SiteCollection : IEnumerable<Site>
    {
        private readonly List<Site> sites;

        internal SiteCollection(ServerManager manager, XElement sitesElement)
        {
            sites = sitesElement == null ? new List<Site>()
                : sitesElement.Elements("site").Select(element => new Site(manager, element)).ToList();
        }

        public int Count
        {
            get { return sites.Count; }
        }

        public Site this[string name]
        {
            get { return sites.FirstOrDefault(site => string.Equals(site.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return sites.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Site
    {
        private readonly ServerManager manager;
        private readonly XElement element;

        internal Site(ServerManager manager, XElement element)
        {
            this.manager = manager;
            this.element = element;
        }

        public string Name
        {
            get { return (string)element.Attribute("name"); }
        }

        public long Id
        {
            get { return (long)element.Attribute("id"); }
        }

        public IEnumerable<Binding> Bindings
        {
            get
            {
                XElement bindings = element.Element("bindings");
                return bindings == null ? Enumerable.Empty<Binding>() : bindings.Elements("binding").Select(binding => new Binding(binding)).ToList();
            }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(element); }
        }

        public ObjectState State
        {
            // State comes only from serverAutoStart here; in IIS it reports whether the site is
            // running at that moment.
            get { return string.Equals((string)element.Attribute("serverAutoStart"), "false", StringComparison.OrdinalIgnoreCase) ? ObjectState.Stopped : ObjectState.Started; }
        }

        // As in IIS, starting and stopping take effect at once.
        public void Start()
        {
            SetAutoStart("true");
        }

        public void Stop()
        {
            SetAutoStart("false");
        }

        private void SetAutoStart(string value)
        {
            // Start and Stop only write this attribute and save applicationHost.config; in IIS
            // they start or stop the running site and return its new state.
            element.SetAttributeValue("serverAutoStart", value);
            manager.AppHost.Save();
        }
    }

    public class Binding
    {
        private readonly XElement element;

        internal Binding(XElement element)
        {
            this.element = element;
        }

        public string Protocol
        {
            get { return (string)element.Attribute("protocol"); }
        }

        public bool IsIPPortHostBinding
        {
            get { return Protocol == "http" || Protocol == "https"; }
        }

        public IEnumerable<ConfigurationAttribute> Attributes
        {
            get { return element.Attributes().Select(attribute => new ConfigurationAttribute(attribute.Name.LocalName, attribute.Value)).ToList(); }
        }
    }
}
