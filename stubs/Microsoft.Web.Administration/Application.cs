// Stand-in for IIS's configuration API: a site's applications and virtual directories.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ApplicationCollection
    {
        private readonly XElement site;

        internal ApplicationCollection(XElement site)
        {
            this.site = site;
        }

        public Application this[string path]
        {
            get
            {
                XElement element = site.Elements("application").FirstOrDefault(app => PathIs(app, path));
                return element == null ? null : new Application(element);
            }
        }

        public Application Add(string path, string physicalPath)
        {
            XElement element = new XElement("application", new XAttribute("path", path),
                new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath)));
            site.Add(element);
            return new Application(element);
        }

        public void Remove(Application application)
        {
            application.Element.Remove();
        }

        internal static bool PathIs(XElement element, string path)
        {
            return string.Equals((string)element.Attribute("path"), path, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Application
    {
        internal Application(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }

        public string Path
        {
            get { return (string)Element.Attribute("path"); }
        }

        public string ApplicationPoolName
        {
            get { return (string)Element.Attribute("applicationPool") ?? ""; }
            set { Element.SetAttributeValue("applicationPool", value); }
        }

        public string EnabledProtocols
        {
            get { return (string)Element.Attribute("enabledProtocols") ?? "http"; }
        }

        public VirtualDirectoryCollection VirtualDirectories
        {
            get { return new VirtualDirectoryCollection(Element); }
        }

        /// <summary>Everything here is read from applicationHost.config itself.</summary>
        public bool IsLocallyStored
        {
            get { return true; }
        }
    }

    public class VirtualDirectoryCollection
    {
        private readonly XElement application;

        internal VirtualDirectoryCollection(XElement application)
        {
            this.application = application;
        }

        public VirtualDirectory this[string path]
        {
            get
            {
                XElement element = application.Elements("virtualDirectory").FirstOrDefault(dir => ApplicationCollection.PathIs(dir, path));
                return element == null ? null : new VirtualDirectory(element);
            }
        }

        public VirtualDirectory Add(string path, string physicalPath)
        {
            XElement element = new XElement("virtualDirectory", new XAttribute("path", path), new XAttribute("physicalPath", physicalPath));
            application.Add(element);
            return new VirtualDirectory(element);
        }

        public void Remove(VirtualDirectory virtualDirectory)
        {
            if (virtualDirectory == null)
                throw new ArgumentNullException("virtualDirectory");
            virtualDirectory.Element.Remove();
        }
    }

    public class VirtualDirectory
    {
        internal VirtualDirectory(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }

        public string PhysicalPath
        {
            get { return (string)Element.Attribute("physicalPath"); }
        }

        public bool IsLocallyStored
        {
            // Fixed at true, as for Application; in IIS it tells whether the element is set in the
            // configuration file being worked on rather than inherited from a parent.
            get { return true; }
        }
    }
}
