/*
 * Runs CustomActions.wildCardMapping against a temporary MetaBase.xml, found through IIS_METABASE,
 * and reads back the ScriptMaps of given locations. CustomActionData is pipe-separated: host,
 * virtual directory, child folder, port, Windows folder, a field these tests set to "0,", and
 * either a mode file path or 0. The Enable32BitAppOnWin64 line in the mode file chooses between
 * Framework64 and Framework in the wildcard entry; with 0, Framework is used.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using SetupManager;
using Xunit;

namespace Tests
{
    // wildCardMapping of SetupManager against a temporary MetaBase.xml: site 1 on port 80 and
    // secure port 443 with ROOT/viewer and its child ROOT/viewer/tools, site 2 on port 8080.
    public class WildCardMappingTests : IDisposable
    {
        /// <summary>
        /// Two script maps separated by a newline and tabs; both the viewer and its tools child
        /// start with these two entries.
        /// </summary>
        private const string Maps = ".asp,C:\\WINDOWS\\system32\\inetsrv\\asp.dll,5,GET,HEAD,POST,TRACE\n\t\t.aspx,C:\\WINDOWS\\Microsoft.NET\\Framework\\v2.0.50727\\aspnet_isapi.dll,1,GET,HEAD,POST,DEBUG";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "SetupManager-" + Guid.NewGuid().ToString("N"));
        private readonly string metaBase;

        public WildCardMappingTests()
        {
            Directory.CreateDirectory(dir);
            metaBase = Path.Combine(dir, "MetaBase.xml");
            File.WriteAllText(metaBase, "<configuration><MBProperty>" +
                "<IIsWebService Location='/LM/W3SVC' />" +
                "<IIsWebServer Location='/LM/W3SVC/1' ServerComment='Default Web Site' ServerBindings=':80:' SecureBindings=':443:' />" +
                "<IIsWebVirtualDir Location='/LM/W3SVC/1/ROOT' />" +
                "<IIsWebVirtualDir Location='/LM/W3SVC/1/ROOT/viewer' ScriptMaps='" + Maps + "' />" +
                "<IIsWebDirectory Location='/LM/W3SVC/1/ROOT/viewer/tools' ScriptMaps='" + Maps + "' />" +
                "<IIsWebServer Location='/LM/W3SVC/2' ServerComment='Intranet' ServerBindings=':8080:' />" +
                "<IIsWebVirtualDir Location='/LM/W3SVC/2/ROOT' />" +
                "</MBProperty></configuration>");
            Environment.SetEnvironmentVariable("IIS_METABASE", metaBase);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Every call is expected to return Success, including one that changes nothing.
        /// </summary>
        private static void Map(string customActionData)
        {
            Session session = new Session();
            session["CustomActionData"] = customActionData;
            Assert.Equal(ActionResult.Success, CustomActions.wildCardMapping(session));
        }

        private string ModeFile(string line)
        {
            string path = Path.Combine(dir, "iismode.txt");
            // The line that matters follows an unrelated line, so the action has to find it among
            // others.
            File.WriteAllText(path, "Other : (STRING) x\n" + line + "\n");
            return path;
        }

        private string[] ScriptMaps(string location)
        {
            // Turning normalization off keeps the newlines in the attribute value. A normalizing
            // reader would turn them into spaces, and Split('\n') would then see a single map.
            using (XmlTextReader reader = new XmlTextReader(metaBase) { Normalization = false })
            {
                // Single throws if the location is missing or appears twice.
                XElement key = XDocument.Load(reader).Descendants().Single(element => (string)element.Attribute("Location") == location);
                return ((string)key.Attribute("ScriptMaps")).Split('\n').Select(map => map.Trim()).ToArray();
            }
        }

        [Fact]
        public void AddsTheWildcardOnceAndFirst()
        {
            string data = "localhost|viewer||80|C:\\WINDOWS\\|0,|" + ModeFile("Enable32BitAppOnWin64           : (BOOLEAN) False");
            Map(data);
            // Running twice still leaves three maps: the wildcard is not added a second time.
            Map(data);
            string[] maps = ScriptMaps("/LM/W3SVC/1/ROOT/viewer");
            Assert.Equal("*,C:\\WINDOWS\\Microsoft.NET\\Framework64\\v2.0.50727\\aspnet_isapi.dll,0,GET,HEAD,POST,TRACE,DEBUG", maps[0]);
            Assert.Equal(3, maps.Length);
            // The child folder keeps its two maps when no child is named.
            Assert.Equal(2, ScriptMaps("/LM/W3SVC/1/ROOT/viewer/tools").Length);
        }

        [Fact]
        public void TakesThe32BitFrameworkFromTheModeFile()
        {
            Map("localhost|viewer||80|C:\\WINDOWS\\|0,|" + ModeFile("Enable32BitAppOnWin64           : (BOOLEAN) True"));
            Assert.StartsWith("*,C:\\WINDOWS\\Microsoft.NET\\Framework\\v2.0.50727\\", ScriptMaps("/LM/W3SVC/1/ROOT/viewer")[0]);
        }

        [Fact]
        public void MapsTheChildFolderOfASiteFoundByItsSecurePort()
        {
            // Port 443 matches site 1 only through SecureBindings. The third field targets the
            // tools child, so the viewer's maps are left alone.
            Map("localhost|viewer|tools|443|C:\\WINDOWS\\|0,|0");
            Assert.Equal("*,C:\\WINDOWS\\Microsoft.NET\\Framework\\v2.0.50727\\aspnet_isapi.dll,0,GET,HEAD,POST,TRACE,DEBUG", ScriptMaps("/LM/W3SVC/1/ROOT/viewer/tools")[0]);
            Assert.Equal(2, ScriptMaps("/LM/W3SVC/1/ROOT/viewer").Length);
        }

        [Fact]
        public void ChangesNothingForAPortThatMatchesNoSite()
        {
            string before = File.ReadAllText(metaBase);
            // No site binds 9999, so the file text stays exactly the same.
            Map("localhost|viewer||9999|C:\\WINDOWS\\|0,|0");
            Assert.Equal(before, File.ReadAllText(metaBase));
        }
    }
}
