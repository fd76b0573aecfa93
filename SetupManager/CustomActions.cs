/*
 * Adds an IIS wildcard script map that sends every request in a site's application folder, or in
 * one child folder below it, to the ASP.NET 2.0 aspnet_isapi.dll, as a Windows Installer custom
 * action working through the IIS metabase with System.DirectoryServices. wildCardMapping parses
 * the pipe-separated CustomActionData, calls IsIIS64Bit to choose between the Framework and
 * Framework64 folders, and hands the result to RegisterWildCardInFolder. RegisterWildCardInFolder
 * finds the site by port with GetIISDirectoryPath, opens the target folder through a
 * getDirectoryEntry overload and edits its ScriptMaps list. All members are static and share no
 * state. Lookup and metabase failures are logged or swallowed, and the action still reports
 * success.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;

using Microsoft.Deployment.WindowsInstaller;

namespace SetupManager
{
    public class CustomActions
    {        
        /// <summary>
        /// Its only input is CustomActionData. It returns Success whatever RegisterWildCardInFolder
        /// returns, so a false result there never fails this action.
        /// </summary>
        [CustomAction]
        public static ActionResult wildCardMapping(Session session)
        {
            session.Log("WildCardMapping");
            string strCustomData = session["CustomActionData"];
            session.Log(String.Format("CustomActionData: {0}", strCustomData));
            
            string strHost = "";
            string strInstanceName = "";
            string strChildInstanceName = "";
            string strSiteport = "";
            string strAspNetISAPIPath = "";
            string windir = "";
            string strVerify = "";
            string strIISModeFile = "";

            // CustomActionData is a pipe-separated list read by position:
            // host|instance|child|port|windir|verify|modefile. Any trailing field left out stays
            // an empty string.
            string[] strArrParams = strCustomData.Split('|');
            if (strArrParams.Length > 0)
            {
                strHost = strArrParams[0];
            }
            if (strArrParams.Length > 1)
            {
                strInstanceName = strArrParams[1];
            }
            if (strArrParams.Length > 2)
            {
                strChildInstanceName = strArrParams[2];
            }
            if (strArrParams.Length > 3)
            {
                strSiteport = strArrParams[3];
            }
            if (strArrParams.Length > 4)
            {
                windir = strArrParams[4];
            }
            if (strArrParams.Length > 5)
            {
                strVerify = strArrParams[5];
            }
            if (strArrParams.Length > 6)
            {
                strIISModeFile = strArrParams[6];
            }


            // windir is joined to the folder with no separator, so it needs a trailing backslash:
            // C:\Windows\ gives C:\Windows\Microsoft.NET\Framework\v2.0.50727\. Framework64 is
            // chosen only when the check returns true and the mode file value is not "0". A "0"
            // value, or a file showing 32-bit mode, picks the 32-bit Framework folder.
            bool is64Bit = IsIIS64Bit(session, strIISModeFile);
            if(!is64Bit)
            {
                strAspNetISAPIPath = windir + @"Microsoft.NET\Framework\v2.0.50727\";
                session.Log(String.Format("IIS 32 bit enabled."));
            }
            else if (strIISModeFile == "0")
            {
                strAspNetISAPIPath = windir + @"Microsoft.NET\Framework\v2.0.50727\";
                session.Log(String.Format("IIS 32 bit was NOT enabled, 32 bit machine"));
            }
            else
            {
                strAspNetISAPIPath = windir + @"Microsoft.NET\Framework64\v2.0.50727\";
                session.Log(String.Format("IIS 32 bit was NOT enabled, 64 bit machine"));
            }

            // Built only for the log line below. The child folder and the mode file name are not
            // part of it.
            string strData = "myHost:" + strHost + " instance: " + strInstanceName + " siteport: " + strSiteport + " pathToIsapiDll: " + strAspNetISAPIPath + " verifyFile: " + strVerify;
            session.Log(String.Format("Parsed Data: {0}", strData));

            // The mapping goes on the child folder when one is given, else on the site's
            // application folder itself (ROOT/instance). The last two arguments make this an
            // install, not a removal.
            RegisterWildCardInFolder(strHost, strInstanceName, strChildInstanceName, strSiteport, strAspNetISAPIPath, false, strVerify);

            return ActionResult.Success;
        }


        /// <summary>
        /// Starts from true and turns false only if some line of the file equals the exact text
        /// below. A missing or unreadable file, or an empty file name, is logged and leaves the
        /// answer true, and the caller treats that as 64-bit unless the name is "0".
        /// </summary>
        private static bool IsIIS64Bit(Session session, string strIISModeFile)
        {
            session.Log(String.Format("Checking IIS Mode"));
            bool returnValue = true;
            try
            {
                string[] lines = System.IO.File.ReadAllLines(strIISModeFile);
                foreach (string line in lines)
                {
                    session.Log(String.Format("Line read: {0}", line));                    
                    
                    // The comparison covers the whole line and is case-sensitive, so different
                    // spacing or a lowercase true does not count as 32-bit mode.
                    if( line == "Enable32BitAppOnWin64           : (BOOLEAN) True")
                    {
                        session.Log(String.Format("IIS 32 bit is enabled.", line));   
                        returnValue = false;
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log(String.Format("The file {0} could not be read:", strIISModeFile));
                session.Log(String.Format("Error message {0}", ex.Message));
            }

            if (returnValue)
            {
                session.Log(String.Format("IIS 32 bit is not enabled."));
            }

            return returnValue;
        }

        /// <summary>
        /// Returns true when the ScriptMaps change was committed, including when a wildcard was
        /// already present and nothing was added. It returns false for an empty instance, a port no
        /// site uses, a folder that is not found, or any exception inside the try.
        /// </summary>
        private static bool RegisterWildCardInFolder(string host, string instance, string childInstance, string port, string aspNetISAPIPath, bool removeMapping, string verify)
        {
            bool result = false;

            // make sure the instance is not an empty string
            if (string.IsNullOrEmpty(instance))
            {
                return result;
            }

            // get the Instance path
            string instancePath = GetIISDirectoryPath(host, port);
            if (string.IsNullOrEmpty(instancePath))
            {
                return result;
            }

            // get application directory
            String rootPath = String.Format("{0}/ROOT", instancePath);

            DirectoryEntry folder = null;
            if (String.IsNullOrEmpty(childInstance))
            {
                 folder = getDirectoryEntry(rootPath, instance);
            }
            else
            {
                 folder = getDirectoryEntry(rootPath, instance, childInstance);
            }

            // return failue if the directory is not found
            if (folder == null)
            {
                return result;
            }

            PropertyCollection properties = folder.Properties;

            try
            {
                // new entry to add, for the wildcard thing
                string value = String.Format("*,{0}aspnet_isapi.dll,{1}GET,HEAD,POST,TRACE,DEBUG", aspNetISAPIPath, verify);

                // check to see if the dll is already in the list
                bool wildcarded = false;
                // Example: the path C:\Windows\Microsoft.NET\Framework\v2.0.50727\ with an empty
                // verify gives
                // *,C:\Windows\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll,GET,HEAD,POST,TRACE,DEBUG.
                // The verify text is placed directly before GET, with no comma added.
                PropertyValueCollection exts = properties["ScriptMaps"];
                // Any entry starting with * or .* counts, whatever DLL it points to. So an
                // existing wildcard for another handler also blocks the insert below.
                for (int i = 0, count = exts.Count; i < count; i++)
                {
                    // aspnet_isapi is wildcarded already or true wildcarded
                    if (exts[i].ToString().IndexOf(".*") == 0 || exts[i].ToString().IndexOf("*") == 0)
                    {
                        wildcarded = true;
                        break;
                    }
                }

                // if removing then remove the value
                if (removeMapping)
                {
                    if (wildcarded)
                    {
                        // Only an entry equal to the freshly built string is removed, so a
                        // wildcard written with a different path or verify text stays.
                        properties["ScriptMaps"].Remove(value);
                    }
                }

                // if not removing, then this is an install, so put in whatever is needed
                if (!removeMapping && !wildcarded)
                {
                    // Index 0 puts the new wildcard ahead of every script map already in the list.
                    properties["ScriptMaps"].Insert(0, value);
                }

                // Save the changes
                folder.CommitChanges();

                // done with this one completetly
                result = true;
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Searches the children of path for a name equal to instance, ignoring case, then searches
        /// that entry's children for childInstance. It returns the first child that matches, or
        /// null if none does. Only the one level below the instance is searched.
        /// </summary>
        private static DirectoryEntry getDirectoryEntry(string path, string instance, string childInstance)
        {
            DirectoryEntry root = new DirectoryEntry(path);
            if (root == null)
            {
                return null;
            }

            // get the collection of sites
            DirectoryEntries entries = root.Children;

            // find the desired instance, return it if found
            foreach (DirectoryEntry entry in entries)
            {
                if (entry.Name.ToLower() == instance.ToLower())
                {
                    foreach(DirectoryEntry child in entry.Children)
                    {
                        if (child.Name.ToLower().Equals(childInstance.ToLower()))
                        {
                            return child;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first child of path whose name equals instance, ignoring case, or null. For
        /// example, an entry MyApp under ROOT matches the instance myapp.
        /// </summary>
        private static DirectoryEntry getDirectoryEntry(string path, string instance)
        {
            DirectoryEntry root = new DirectoryEntry(path);
            if (root == null)
            {
                return null;
            }

            // get the collection of sites
            DirectoryEntries entries = root.Children;

            // find the desired instance, return it if found
            foreach (DirectoryEntry entry in entries)
            {
                if (entry.Name.ToLower() == instance.ToLower())
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the metabase path of the IIS web site on the given host that has a normal
        /// or secure binding on the given port; returns an empty string if none matches.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        private static string GetIISDirectoryPath(string host, string port)
        {
            // Each IIsWebServer under W3SVC is checked in order, and the first one with a normal
            // or secure binding on the given port wins.
            string instancePath = string.Format("IIS://{0}/W3SVC", host);
            string IISServerName = string.Empty;
            string result = string.Empty;
            string myPort = string.Empty;
            string securePort = string.Empty;
            bool found = false;

            try
            {
                DirectoryEntry mb = new DirectoryEntry(instancePath);
                if (mb == null || mb.Children == null)
                {                

                    return string.Empty;
                }

                foreach (DirectoryEntry dir in mb.Children)
                {
                    if (dir.SchemaClassName == "IIsWebServer")
                    {
                        
                        IISServerName = dir.Name;
                        // result is set before the bindings are checked, so it always names the
                        // current site. The check after the loop clears it when no site matched.
                        result = dir.Path;

                        PropertyCollection pc = dir.Properties;
                        if (pc != null)
                        {
                            // Read the server comment
                            PropertyValueCollection serverBindings = pc["ServerComment"];
                            string serverComment = serverBindings.Value.ToString();

                            // Check if the normal port is my port
                            serverBindings = pc["ServerBindings"];
                            if (serverBindings != null && serverBindings.Value != null)
                            {
                                string binding = string.Empty;
                                for (int i = 0; i < serverBindings.Count; i++)
                                {
                                    // A single binding is returned as a string and several as an
                                    // object array, so Count decides how the i-th binding is read.
                                    if (serverBindings.Count > 1)
                                    {
                                        Object[] bindings = serverBindings.Value as Object[];
                                        binding = bindings.GetValue(i) as string;
                                    }
                                    else
                                    {
                                        binding = serverBindings.Value as string;
                                    }

                                    if (!string.IsNullOrEmpty(binding))
                                    {
                                        binding = binding.Trim();
                                        // A binding has the form ip:port:hostheader, so part 1 is
                                        // the port, and ":80:" gives "80". The match is plain
                                        // string equality, so "080" and "80" differ. A binding
                                        // with no colon leaves myPort at its earlier value.
                                        string[] bindingData = binding.Split(':');
                                        if (bindingData.Length >= 2)
                                        {
                                            myPort = bindingData[1];
                                        }
                                        if (myPort.Equals(port))
                                        {
                                            dir.Close();
                                            found = true;
                                            break;
                                        }
                                    }
                                }

                                // Check for a match
                                if (found)
                                {
                                    // Leaves the site loop while result still holds the matched
                                    // site's Path. dir was already closed before the inner break,
                                    // so the Close at the end of the loop body is not needed on
                                    // this path.
                                    break;
                                }
                            }

                            // Check if the secure port is my port
                            PropertyValueCollection secureBindings = pc["SecureBindings"];
                            // Secure bindings are read the same way, so ":443:" gives "443". A
                            // site is found by its SSL port when none of its normal bindings
                            // matched.
                            if (secureBindings != null && secureBindings.Value != null)
                            {
                                string secureBinding = string.Empty;
                                for (int i = 0; i < secureBindings.Count; i++)
                                {
                                    if (secureBindings.Count > 1)
                                    {
                                        Object[] bindings = secureBindings.Value as Object[];
                                        secureBinding = bindings.GetValue(i) as string;
                                    }
                                    else
                                    {
                                        secureBinding = secureBindings.Value as string;
                                    }

                                    if (!string.IsNullOrEmpty(secureBinding))
                                    {
                                        secureBinding = secureBinding.Trim();
                                        string[] bindingData = secureBinding.Split(':');
                                        if (bindingData.Length >= 2)
                                        {
                                            securePort = bindingData[1];
                                        }
                                        if (securePort.Equals(port))
                                        {
                                            dir.Close();
                                            found = true;
                                            break;
                                        }
                                    }
                                }

                                // Check for a match
                                if (found)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    dir.Close();
                }

                mb.Close();

                // myPort and securePort keep the last port parsed from any site, and an equal port
                // ends the search at once. A mismatch here therefore means no site matched, and
                // the last site's Path must not be returned.
                if (!myPort.Equals(port) && !securePort.Equals(port))
                {
                    IISServerName = string.Empty;
                    result = string.Empty;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }
    }
}
