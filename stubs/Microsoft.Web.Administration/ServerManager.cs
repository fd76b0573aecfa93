// Stand-in for IIS's configuration API: works on the applicationHost.config file that the
// environment variable APPLICATIONHOST_CONFIG names, and on the sites' web.config files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly Dictionary<string, ConfigFile> files = new Dictionary<string, ConfigFile>();

        // Read when first needed, not in the constructor.
        internal ConfigFile AppHost
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG");
                if (string.IsNullOrEmpty(path))
                    throw new InvalidOperationException("APPLICATIONHOST_CONFIG does not name an applicationHost.config file");
                return Open(path);
            }
        }

        public SiteCollection Sites
        {
            get
            {
                XElement host = AppHost.Document.Root.Element("system.applicationHost");
                return new SiteCollection(this, host == null ? null : host.Element("sites"));
            }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(AppHost.Document);
        }

        /// <summary>The web.config in the site's root folder, made as an empty configuration when absent.</summary>
        public Configuration GetWebConfiguration(string siteName)
        {
            Site site = Sites[siteName];
            if (site == null)
                throw new ArgumentException("No site named " + siteName);
            string root = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
            return new Configuration(Open(Path.Combine(root, "web.config")).Document);
        }

        /// <summary>Writes every file that was changed.</summary>
        public void CommitChanges()
        {
            foreach (ConfigFile file in files.Values)
                if (file.Document.ToString() != file.Saved)
                    file.Save();
        }

        public void Dispose()
        {
        }

        private ConfigFile Open(string path)
        {
            ConfigFile file;
            if (!files.TryGetValue(path, out file))
            {
                file = new ConfigFile(path);
                files[path] = file;
            }
            return file;
        }
    }

    internal class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path)
        {
            this.path = path;
            Document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("configuration"));
            Saved = File.Exists(path) ? Document.ToString() : null;
        }

        public XDocument Document { get; private set; }

        /// <summary>The document's text as last read or written; null for a file not yet made.</summary>
        public string Saved { get; private set; }

        public void Save()
        {
            Document.Save(path);
            Saved = Document.ToString();
        }
    }
}
