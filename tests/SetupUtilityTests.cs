/*
 * Runs the ixbeZa setup custom actions the way Windows Installer would and checks what each one
 * leaves behind: session properties, the temporary applicationHost.config, web.config files, the
 * event log, the registry and small shell scripts named after the tools the actions call. The
 * constructor builds a temporary folder holding two site folders and the config, and points
 * APPLICATIONHOST_CONFIG at it, so every test starts from the same two sites. Dispose deletes that
 * whole folder. Run is the single way into the actions: it fills a session from NAME=VALUE
 * strings, captures console output into the output field and asserts the returned ActionResult.
 * Find reloads the config from disk on every call, so assertions see what an action actually
 * wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using ixbeZa;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Record = Microsoft.Deployment.WindowsInstaller.Record;
using Xunit;

namespace Tests
{
    // The custom actions of ixbeZa, run as Windows Installer runs them, against a temporary
    // applicationHost.config: site 1 (started, http 80 and https 443) and site 2 (stopped, http 8080).
    public class SetupUtilityTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, and xUnit creates a new instance for every test,
        /// so tests never share files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ixbeZa-" + Guid.NewGuid().ToString("N"));
        private readonly string appHost;
        private readonly string root;
        /// <summary>
        /// Console text printed during the last Run. It is kept after Console.Out is restored so
        /// tests can look for messages that an action prints instead of returning.
        /// </summary>
        private string output;

        public SetupUtilityTests()
        {
            root = Path.Combine(dir, "wwwroot");
            Directory.CreateDirectory(root);
            // Site 2's physical path points at this folder, written with a forward slash in
            // WriteAppHost.
            Directory.CreateDirectory(Path.Combine(dir, "intranet"));
            appHost = Path.Combine(dir, "applicationHost.config");
            WriteAppHost("true");
            // The variable is process-wide. It points the actions at the temporary config, so it
            // must be set before any Run.
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", appHost);
        }

        public void Dispose()
        {
            // The recursive delete also removes the tool scripts, the registry files and any event
            // log written under dir.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Rewrites the whole config, which resets both sites. Only site 1's serverAutoStart
        /// varies: it is "true" by default, and "false" leaves no started site on port 80.
        /// </summary>
        private void WriteAppHost(string site1AutoStart)
        {
            File.WriteAllText(appHost,
                "<configuration><system.applicationHost><sites>" +
                "<site name='Default Web Site' id='1' serverAutoStart='" + site1AutoStart + "'>" +
                "<application path='/' applicationPool='DefaultAppPool'><virtualDirectory path='/' physicalPath='" + root + "' /></application>" +
                "<bindings><binding protocol='http' bindingInformation='*:80:' /><binding protocol='https' bindingInformation='*:443:' /></bindings></site>" +
                "<site name='Intranet' id='2' serverAutoStart='false'>" +
                "<application path='/' applicationPool='IntranetPool'><virtualDirectory path='/' physicalPath='" + dir + "/intranet' /></application>" +
                "<bindings><binding protocol='http' bindingInformation='*:8080:' /></bindings></site>" +
                "</sites></system.applicationHost></configuration>");
        }

        // Calls the action with a session holding NAME=VALUE properties, keeping what it printed.
        private Session Run(Func<Session, ActionResult> action, ActionResult expected, params string[] properties)
        {
            Session session = new Session();
            foreach (string property in properties)
                session[property.Split('=')[0]] = property.Substring(property.IndexOf('=') + 1);
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            // Console.Out is shared by the whole process, which is one reason tests in this
            // assembly must not run in parallel.
            Console.SetOut(printed);
            try
            {
                // The assertion runs inside try, so a wrong result still restores the console and
                // keeps the printed text for inspection.
                Assert.Equal(expected, action(session));
            }
            finally
            {
                Console.SetOut(console);
                output = printed.ToString();
            }
            return session;
        }

        private XElement Find(string xpath)
        {
            // Returns null when the XPath matches nothing; the Assert.Null checks rely on this.
            return XDocument.Load(appHost).XPathSelectElement(xpath);
        }

        // An executable script that writes its arguments to <name>.args.
        private string Tool(string name)
        {
            string path = Path.Combine(dir, name);
            // The script's own path is written into its body, so the .args file lands next to it.
            // echo writes all arguments on one line, which the tests trim before comparing.
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > '" + path + ".args'\n");
            // Waits for chmod to finish so the script can be run as soon as Tool returns.
            System.Diagnostics.Process.Start("chmod", "+x '" + path + "'").WaitForExit();
            return path;
        }

        [Fact]
        public void ListsEveryBindingOfEverySiteIntoTheListBox()
        {
            // ProductLanguage 1033 gives the "Name (port)" display text, while 1025 further down
            // gives "Name - port".
            Session session = Run(SetupUtility.ListSiteNames, ActionResult.Success, "ProductLanguage=1033");
            Record[] rows = session.Database.Tables["ListBox"].ToArray();
            // Each binding becomes one row whose value is name,port,id, in config order: site 1's
            // two bindings first, then site 2's one binding.
            Assert.Equal(new[] { "Default Web Site,80,1", "Default Web Site,443,1", "Intranet,8080,2" }, rows.Select(row => (string)row[3]));
            // Columns 1 to 4 hold the property, order, value and text. Order counts from 1, so the
            // third row has 3.
            Assert.Equal(new object[] { "WEBSITELIST", 3, "Intranet,8080,2", "Intranet (8080)" }, new[] { rows[2][1], rows[2][2], rows[2][3], rows[2][4] });
            // The first row's value also becomes the default selection.
            Assert.Equal("Default Web Site,80,1", session["WEBSITELIST"]);

            session = Run(SetupUtility.ListSiteNames, ActionResult.Success, "ProductLanguage=1025");
            // The second Run uses a new session, so row 0 is again site 1's port 80 binding.
            Assert.Equal("Default Web Site - 80", session.Database.Tables["ListBox"][0][4]);
        }

        [Fact]
        public void LooksSitesUpByIdAndByPort()
        {
            Assert.Equal("Intranet", Run(SetupUtility.GetSiteName, ActionResult.Success, "WEBSITE_ID=2")["WEBSITENAME"]);
            // A PORT of 80 is replaced by the site's own port (8080 for site 2), while any other
            // value, such as 81, is kept.
            Assert.Equal("8080", Run(SetupUtility.GetSitePort, ActionResult.Success, "WEBSITE_ID=2", "PORT=80")["PORT"]);
            Assert.Equal("81", Run(SetupUtility.GetSitePort, ActionResult.Success, "WEBSITE_ID=2", "PORT=81")["PORT"]);
            // The configured path comes back with a backslash appended, even though that path uses
            // a forward slash.
            Assert.Equal(dir + "/intranet\\", Run(SetupUtility.GetSiteDirectory, ActionResult.Success, "WEBSITE_ID=2")["WEBSITE_DIR"]);
            // The protocol is found from the port alone: 443 matches site 1's https binding.
            Assert.Equal("https", Run(SetupUtility.GetSiteType, ActionResult.Success, "PORT=443")["PROTOCOL"]);

            Session count = Run(SetupUtility.GetSiteCount, ActionResult.Success);
            // WEBSITECOUNT is 3, which is the number of bindings (two for site 1, one for site 2),
            // not the number of sites.
            Assert.Equal(new[] { "1", "3" }, new[] { count["ID_TEMP"], count["WEBSITECOUNT"] });

            // An unknown id still returns Success. The error is reported inside WEBSITENAME as
            // text that starts with Error and contains the id.
            string unknown = Run(SetupUtility.GetSiteName, ActionResult.Success, "WEBSITE_ID=7")["WEBSITENAME"];
            Assert.StartsWith("Error", unknown);
            Assert.Contains("7", unknown);
        }

        [Fact]
        public void FindsTheFirstStartedSiteOnPort80()
        {
            // Site 1 is started and binds port 80, so its id is picked.
            Assert.Equal("1", Run(SetupUtility.GetPort80SiteInfo, ActionResult.Success)["SITE_ID"]);

            // With site 1 not auto-starting, no started site binds port 80, because site 2 is
            // stopped and uses 8080. The action then sets IIS_ERROR and leaves SITE_ID empty, yet
            // still returns Success.
            WriteAppHost("false");
            Session session = Run(SetupUtility.GetPort80SiteInfo, ActionResult.Success);
            Assert.Equal("TRUE", session["IIS_ERROR"]);
            Assert.Equal("", session["SITE_ID"]);
        }

        [Fact]
        public void CreatesAndDeletesWebApplications()
        {
            // The fields are: site id, a second field this test sets to x, a base folder ending in
            // a backslash, a comma-separated list of app names, and the pool. Each name becomes
            // the app /name with the physical path base folder plus name, for example root\viewer.
            Run(SetupUtility.CreateWebApp, ActionResult.Success, "CustomActionData=1|x|" + root + "\\|viewer,maps|Pool4");
            XElement viewer = Find("//site[@id='1']/application[@path='/viewer']");
            Assert.Equal("Pool4", (string)viewer.Attribute("applicationPool"));
            Assert.Equal(root + "\\viewer", (string)viewer.Element("virtualDirectory").Attribute("physicalPath"));
            Assert.NotNull(Find("//site[@id='1']/application[@path='/maps']"));

            // This uses the same field layout, but the trailing backslash is trimmed and the
            // folder itself becomes the physical path, with no name appended.
            Run(SetupUtility.SDSWebApp, ActionResult.Success, "CustomActionData=2|x|" + dir + "/sds\\|sds|SdsPool");
            Assert.Equal(dir + "/sds", (string)Find("//site[@id='2']/application[@path='/sds']/virtualDirectory").Attribute("physicalPath"));

            // Deleting needs only the site id and the app name, and it leaves the sibling /maps in
            // place.
            Run(SetupUtility.DeleteWebApp, ActionResult.Success, "CustomActionData=1|viewer");
            Assert.Null(Find("//application[@path='/viewer']"));
            Assert.NotNull(Find("//application[@path='/maps']"));
        }

        [Fact]
        public void CreatesAVirtualDirectoryInItsOwnFolderAndDeletesIt()
        {
            // The virtual directory goes under the site's root application, in a folder of its own
            // name below the site root: root\wa1.
            Run(SetupUtility.CreateVDir, ActionResult.Success, "CustomActionData=1|wa1");
            Assert.Equal(root + "\\wa1", (string)Find("//site[@id='1']/application[@path='/']/virtualDirectory[@path='/wa1']").Attribute("physicalPath"));

            // Three fields instead of two are rejected with a printed message. The action still
            // returns Success and writes nothing to the config.
            Run(SetupUtility.CreateVDir, ActionResult.Success, "CustomActionData=1|wa2|extra");
            Assert.Contains("Invalid CustomActionData", output);
            Assert.Null(Find("//virtualDirectory[@path='/wa2']"));

            Run(SetupUtility.DeleteVirtualDirectory, ActionResult.Success, "CustomActionData=1|wa1");
            Assert.Null(Find("//virtualDirectory[@path='/wa1']"));

            // Deleting the same name a second time also returns Success; the failure shows only in
            // the printed text.
            Run(SetupUtility.DeleteVirtualDirectory, ActionResult.Success, "CustomActionData=1|wa1");
            Assert.Contains("Delete virtual directory wa1 was failure", output);
        }

        [Fact]
        public void ValidatesTheVirtualDirectoryName()
        {
            // Sets up the three kinds of taken name: an existing virtual directory, a plain
            // folder, and an application folder holding WebAdaptor.config.
            Run(SetupUtility.CreateVDir, ActionResult.Success, "CustomActionData=1|taken");
            Run(SetupUtility.CreateWebApp, ActionResult.Success, "CustomActionData=1|x|" + root + "|adaptor|Pool4");
            Directory.CreateDirectory(Path.Combine(root, "adaptor"));
            File.WriteAllText(Path.Combine(root, "adaptor", "WebAdaptor.config"), "<Config />");
            Directory.CreateDirectory(Path.Combine(root, "folder"));
            // WEBSITE_DIR ends in a slash, and it appears unchanged in the folder and adaptor
            // messages.
            string[] site = { "WEBSITE_ID=1", "WEBSITE_DIR=" + root + "/" };

            Session free = Run(SetupUtility.ValidateVDir, ActionResult.Success, site.Concat(new[] { "VDIRNAME=free" }).ToArray());
            // A free name passes, with VDirOrFolder set to none.
            Assert.Equal(new[] { "TRUE", "none" }, new[] { free["IsValidVDir"], free["VDirOrFolder"] });

            // Each tuple holds the name to check, the expected VDirOrFolder (null where the test
            // does not check it), and the arguments expected after FatalExit.
            foreach (var taken in new[] { Tuple.Create("taken", "virtual directory", "[1] 27702 [2] taken"), Tuple.Create("folder", "folder", "[1] 27701 [2] folder [3] " + root + "/"), Tuple.Create("adaptor", (string)null, "[1] 27702 [2] adaptor [3] " + root + "/") })
            {
                // Every taken name ends the action with UserExit and sets IsValidVDir to FALSE.
                Session session = Run(SetupUtility.ValidateVDir, ActionResult.UserExit, site.Concat(new[] { "VDIRNAME=" + taken.Item1 }).ToArray());
                Assert.Equal("FALSE", session["IsValidVDir"]);
                if (taken.Item2 != null)
                    Assert.Equal(taken.Item2, session["VDirOrFolder"]);
                // Matching up to the newline makes sure nothing is printed after the last
                // argument.
                Assert.Contains("FatalExit: " + taken.Item3 + Environment.NewLine, output);
            }

            // ValidateVDirOnly looks only at virtual directories: the existing one fails, while
            // the plain folder passes.
            Assert.Equal("FALSE", Run(SetupUtility.ValidateVDirOnly, ActionResult.UserExit, site.Concat(new[] { "VDIRNAME=taken" }).ToArray())["IsValidVDir"]);
            Assert.Equal("TRUE", Run(SetupUtility.ValidateVDirOnly, ActionResult.Success, site.Concat(new[] { "VDIRNAME=folder" }).ToArray())["IsValidVDir"]);
        }

        [Fact]
        public void TurnsWindowsAuthenticationOnAndOffAndRemovesTheLocation()
        {
            // The setting lives in a location element whose path is site id/app ("1/app" here),
            // not the site name.
            const string section = "//location[@path='1/app']/system.webServer/security/authentication/windowsAuthentication";
            // Both switches take id|app. Turning it off keeps the element and sets enabled to
            // false.
            Run(SetupUtility.SetWindowsAuthentication, ActionResult.Success, "CustomActionData=1|app");
            Assert.Equal("true", (string)Find(section).Attribute("enabled"));
            Run(SetupUtility.RemoveWindowsAuthentication, ActionResult.Success, "CustomActionData=1|app");
            Assert.Equal("false", (string)Find(section).Attribute("enabled"));

            // Removal takes the location path itself, written with a slash instead of a pipe, and
            // drops the whole location element.
            Run(SetupUtility.DeleteAPPHOST_AUTH, ActionResult.Success, "CustomActionData=1/app");
            Assert.Null(Find("//location"));
        }

        [Fact]
        public void AddsTheDefaultDocumentFirst()
        {
            // The web.config sits in site 1's root folder; the action is given only WEBSITE_ID and
            // must reach the file through the site's physical path.
            string webConfig = Path.Combine(root, "web.config");
            File.WriteAllText(webConfig, "<configuration><system.webServer><defaultDocument><files><add value='index.html' /></files></defaultDocument></system.webServer></configuration>");
            Run(SetupUtility.AddDefaultDocument, ActionResult.Success, "WEBSITE_ID=1");

            XElement defaultDocument = XDocument.Load(webConfig).XPathSelectElement("/configuration/system.webServer/defaultDocument");
            Assert.Equal("true", (string)defaultDocument.Attribute("enabled"));
            // default.aspx is inserted before the existing index.html, and enabled is set to true
            // even though the file had no such attribute.
            Assert.Equal(new[] { "default.aspx", "index.html" }, defaultDocument.Element("files").Elements("add").Select(add => (string)add.Attribute("value")));
        }

        [Fact]
        public void UpdatesTheApplicationsWebConfig()
        {
            string app = Path.Combine(dir, "app");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "web.config"), "<configuration><appSettings><add key='AppsPhysicalDir' value='' /><add key='AppsBaseUrl' value='' /></appSettings></configuration>");
            // Registers app under site 2 so that UpdateWebConfig can find its folder from the app
            // name alone.
            Run(SetupUtility.SDSWebApp, ActionResult.Success, "CustomActionData=2|x|" + app + "|app|Pool");

            // Both settings are filled in: the app's physical folder, and a localhost URL built
            // from site 2's port 8080 and the app name.
            Run(SetupUtility.UpdateWebConfig, ActionResult.Success, "WEBSITE_ID=2", "CustomActionData=app");
            var settings = XDocument.Load(Path.Combine(app, "web.config")).Descendants("add").ToDictionary(add => (string)add.Attribute("key"), add => (string)add.Attribute("value"));
            Assert.Equal(app, settings["AppsPhysicalDir"]);
            Assert.Equal("http://localhost:8080/app", settings["AppsBaseUrl"]);
        }

        [Fact]
        public void RestartsASiteAndLogsIt()
        {
            string eventLog = Path.Combine(dir, "eventlog");
            // Sends the Mono event log to a folder under dir, so the logged entries can be read
            // back as files.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            Run(SetupUtility.RestartIIS, ActionResult.Success, "CustomActionData=2");

            // Restarting a stopped site also leaves it set to auto-start.
            Assert.Equal("true", (string)Find("//site[@id='2']").Attribute("serverAutoStart"));
            // Joins every file, because the test does not rely on which file holds which entry.
            string logged = string.Concat(Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Contains("Stopped successfully.  Web site: Intranet", logged);
            Assert.Contains("Started successfully.  Web site: Intranet", logged);
        }

        [Fact]
        public void BuildsCommandPropertiesAndPoolNames()
        {
            // The double quote in the pool name is stripped, and the name is wrapped in escaped
            // quotes inside the command text.
            string idle = Run(SetupUtility.SetIDLETIMEOUT_II7, ActionResult.Success, "APP_POOL=My\"Pool")["IDLETIMEOUT_IIS7"];
            Assert.Contains("/[name='\"MyPool\"'].processModel.idleTimeout:\"00:00:00\"", idle);

            string[] names = { "WEBSITENAME=Site\"", "VDIRNAME=wa1" };
            // The quote after Site is dropped here too, and the config path is
            // site/vdir/apps/dashboard-win.
            Assert.StartsWith("set config \"Site/wa1/apps/dashboard-win\" -section:system.webServer/security/authentication/anonymousAuthentication /enabled:\"True\"",
                Run(SetupUtility.SetAPPHOST_ANONYMOUSAUTH, ActionResult.Success, names)["APPHOST_ANONYMOUSAUTH"]);
            Assert.Contains("windowsAuthentication /enabled:\"False\"", Run(SetupUtility.SetAPPHOST_WINDOWSAUTH, ActionResult.Success, names)["APPHOST_WINDOWSAUTH"]);
            Assert.Contains("security/access /sslFlags:\"None\"", Run(SetupUtility.SetSSLFLAGS, ActionResult.Success, names)["SSLFLAGS"]);

            Session pool = Run(SetupUtility.GetAppPoolName, ActionResult.Success);
            // The default pool name ends in the .NET version, which is also stored on its own in
            // APP_POOL_NET_VER.
            Assert.EndsWith(" v4.0", pool["APP_POOL"]);
            Assert.Equal("v4.0", pool["APP_POOL_NET_VER"]);
            string adaptorPool = Run(SetupUtility.GetWAIISAppPoolName, ActionResult.Success, "VDIRNAME=wa1")["APP_POOL"];
            string clusterPool = Run(SetupUtility.GetKubernetesAppPoolName, ActionResult.Success, "VDIRNAME=wa1")["APP_POOL"];
            Assert.EndsWith("AppPoolwa1", adaptorPool);
            Assert.EndsWith("AppPoolwa1", clusterPool);
            // Both pool names end in AppPool plus the vdir name, but they differ in what comes
            // before it.
            Assert.NotEqual(adaptorPool, clusterPool);
        }

        [Fact]
        public void RegistersAspNetWhereTheRegistryNamesIt()
        {
            // Mono keeps the registry in files under this path, so the key can be created and
            // removed inside dir.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
            const string key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            // With no InstallPath value under the key, registration fails.
            Run(SetupUtility.RegisterAspNet40, ActionResult.Failure, "CustomActionData=4.0");

            string tool = Tool("aspnet_regiis.exe");
            using (RegistryKey full = Registry.LocalMachine.CreateSubKey(key))
                full.SetValue("InstallPath", dir + "/");
            Run(SetupUtility.RegisterAspNet40, ActionResult.Success, "CustomActionData=4.0");
            // The tool received -i as its only argument.
            Assert.Equal("-i", File.ReadAllText(tool + ".args").Trim());
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        [Fact]
        public void ResetsIisWithTheToolOnThePath()
        {
            string tool = Tool("iisreset.exe");
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts dir first on PATH, separated by a colon, so iisreset.exe resolves to the
            // script. PATH is restored in finally because it is process-wide.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                Run(SetupUtility.ResetIIS, ActionResult.Success);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // The action calls the tool with /noforce.
            Assert.Equal("/noforce", File.ReadAllText(tool + ".args").Trim());
        }
    }
}
