using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller; //Used for Session object
using System.Diagnostics; //Used for different process-related functions
using System.IO; //Used for different file operations
using System.Collections; //Used for ArrayList
using System.Xml; //Used for reading XML files
using System.Globalization;
using Microsoft.Web.Administration; //Used for IIS management functions
using Microsoft.Win32;

namespace ixbeZa
{
  /// <summary>
  /// This class contains several methods that will be used by the ArcGIS Web 
  /// Adaptor MSI setup. Each of this methods will be exposed to the MSI setup
  /// in form of C++ DLL (Custom Action dynamic link library).  In order to
  /// use these methods the following steps must be followed:
  /// 1. Compile this library as a C# library (exported as a DLL). Before compiling, 
  /// make sure that you have the following references added to your reference list:
  ///    Microsoft.Web.Administration
  /// 2. Use the C# DLL to create a C++ DLL that will export methods of
  /// this class as C++ methods. This can be done by following the guidelines in this
  /// document:
  /// http://msdn.microsoft.com/en-us/library/ms771360.aspx
  /// 3. Use the methods of the C++ DLL in any custom action of the (VB scripted) MSI
  /// The MSI setup can contain only these types of custom action code:
  ///    EXE, VBScript, MSI, DLL
  /// Therefore the methods of the this class must be eposed as Custom Action DLL (C++ or VB6)
  /// </summary>
  public class SetupUtility
  {
    /// <summary>
    /// Builds a list of web sites into a ListBox GUI object so that the user can
    /// select which web site will host the ArcGIS Web Adaptor web applications.
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult ListSiteNames(Session session)
    {
      View lstview = null;
      // Each custom action catches its own exceptions, logs them and returns Failure, so the
      // installer gets a result code instead of an unhandled exception.
      try
      {
        session.Log("Begin ListSiteNames");

        //Get the web site MSI ListBox property
        string strWebSiteList = session["WEBSITELIST"];
        //Get the MSI product language
        string prodLang = session["ProductLanguage"];

        //Log the web site list
        session.Log("WEBSITELIST: " + strWebSiteList);
        
        //Open the Listbox MSI table for updating
        lstview = session.Database.OpenView("SELECT * FROM `ListBox` WHERE `Property`='WEBSITELIST'");

        //Get a list of web site information
        SetupUtility su = new SetupUtility();
        // This returns null when IIS has no sites. It can also return an empty list when sites
        // exist but none has an IP/port/host binding.
        ArrayList ar = su.GetWebSiteInformation();

        //If the list is not null, fill it in the ListBox table
        if (ar != null)
        {
          //Order of the first web site row in the ListBox table
          int index = 1;

          //Loop through the list of web site informmation object
          for (int i = 0; i < ar.Count; i++)
          {
            //Get one web site information object
            WebsiteInformation swi = (WebsiteInformation)ar[i];

            //Store web site information in ListBox MSI table
            StoreWebSiteDataInListBoxTable(swi, index, lstview, prodLang);

            //Intialize the WEBSITELIST property with the first web site name, port, ID
            if (index == 1)
            {
              // Seeds the property with the same "Name,Port,ID" string as the first ListBox row,
              // so the dialog opens with a row already selected.
              session["WEBSITELIST"] = string.Format("{0},{1},{2}", swi.Name, swi.Port, swi.ID);
            }

            //Increment index counter
            index++;

            //Log the web site name
            session.Log("Web site name: " + swi.Name);
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          //At this point the user can only select
          //USR_DEF mode option.
          session.Log("IIS: No web sites or IIS is stopped.");
        }

        //Release the MSI Listbox table
        if (lstview != null)
          lstview.Close();

        session.Log("End ListSiteNames");
      }
      catch (Exception err)
      {
        session.Log("ListSiteNames Exception: " + err.ToString());
        if (lstview != null)
          lstview.Close();
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Turns ON Windows Authentication for a specific web application.
    /// </summary>
    /// <remarks>
    /// The following Custom Action Data VALUE must be provided by the caller.
    /// Site ID|Web App Name
    /// Ex: 1|ArcGIS
    /// </remarks>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult SetWindowsAuthentication(Session session)
    {
      // This action has no try/catch, so a configuration error escapes to the installer instead of
      // being turned into Failure.
      session.Log("Begin SetWindowsAuthentication");

      string siteId = "1";
      string webAppName = "ArcGIS";

      string value = session["CustomActionData"];
      session.Log(string.Format("CustomActionData: {0}", value));

      // Split always returns at least one element, so options[0] exists even when CustomActionData
      // is empty; siteId is then "" rather than the default "1".
      string[] options = value.Split('|');

      if (options.Length > 0)
      {
        siteId = options[0];
      }
      if (options.Length > 1)
      {
        webAppName = options[1];
      }

      using (ServerManager serverManager = new ServerManager())
      {
        Configuration config = serverManager.GetApplicationHostConfiguration();
        // The location path is built as "siteId/webAppName", e.g. "1/ArcGIS" with the defaults.
        ConfigurationSection windowsAuthenticationSection =
           config.GetSection("system.webServer/security/authentication/windowsAuthentication", string.Format("{0}/{1}", siteId, webAppName));

        // Nothing is written to applicationHost.config until CommitChanges below.
        windowsAuthenticationSection["enabled"] = true;

        serverManager.CommitChanges();
      }

      return ActionResult.Success;
    }

    /// <summary>
    /// Turns OFF Windows Authentication for a specific web application.
    /// </summary>
    /// <remarks>
    /// The following Custom Action Data VALUE must be provided by the caller.
    /// Site ID|Web App Name
    /// Ex: 1|ArcGIS
    /// </remarks>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult RemoveWindowsAuthentication(Session session)
    {
      session.Log("Begin RemoveWindowsAuthentication");
      
      string siteId = "1";
      string webAppName = "ArcGIS";
      
      string value = session["CustomActionData"];
      session.Log(string.Format("CustomActionData: {0}", value));

      // Split always returns at least one element, so an empty CustomActionData replaces the
      // default site id with "".
      string[] options = value.Split('|');
      
      if (options.Length > 0)
      {
        siteId = options[0];
      }
      if (options.Length > 1)
      {
        webAppName = options[1];
      }

      using (ServerManager serverManager = new ServerManager())
      {
        Configuration config = serverManager.GetApplicationHostConfiguration();
        ConfigurationSection windowsAuthenticationSection = 
           config.GetSection("system.webServer/security/authentication/windowsAuthentication", string.Format("{0}/{1}", siteId, webAppName));
        
        // Like the Set counterpart, this only takes effect after CommitChanges and has no
        // try/catch.
        windowsAuthenticationSection["enabled"] = false;

        serverManager.CommitChanges();
      }

      return ActionResult.Success;
    }

    /// <summary>
    /// Finds an IIS web site using the siteID as a key.   Upon successfully find it, the 
    /// web site name is returned.
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult GetSiteName(Session session)
    {      
      try
      {
        session.Log("Begin GetSiteName");

        //Get WEBSITE_ID MSI property form which to extract the data
        string siteIdSelection = session["WEBSITE_ID"];
        session.Log("WEBSITE_ID: " + siteIdSelection);

        //Get a list of web site information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        // When the ID is not in the list, the lookup returns an object whose Name is an error
        // message, and that text is stored in WEBSITENAME.
        if (ar != null)
        {            
          //Get the web site information object given the site id as key.
          WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteIdSelection);

          //Store the web site name in WEBSITENAME MSI property.
          session["WEBSITENAME"] = swi.Name;
          session.Log("WEBSITENAME: " + swi.Name);
        }
        else
        {          
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End GetSiteName");
      }
      catch (Exception err)
      {
        session.Log("GetSiteName Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Creates a IIS web application within web site.  A web application name and a web app disk path
    /// is required as an input parameters.
    /// </summary>
    /// <remarks>
    /// The following Custom Action Data VALUE must be provided by the caller.
    /// Site ID|(not used)|Web App Disk Path|Web App Names|Application Pool
    /// Ex: 1|ArcGIS|C:\inetpub\wwwroot|SilverlightViewer|DefaultAppPool
    /// </remarks>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult CreateWebApp(Session session)
    {      
      try
      {
        session.Log("Begin CreateWebApp");

        //Set defaults
        string siteID = "1";
        string diskPath = "C:\\inetpub\\wwwroot\\";
        string appNames = "SilverlightViewer";
        string appPool = "DefaultAppPool";

        //Get the CustomActionData MSI property form which to extract the data
        string value = session["CustomActionData"];
        session.Log(string.Format("CustomActionData: {0}", value));

        // The expected layout is "SiteID|unused|DiskPath|AppNames|AppPool". Missing trailing
        // fields keep the defaults above.
        string[] options = value.Split('|');
        
        if (options.Length > 0)
        {
          siteID = options[0];
        }
        if (options.Length > 1)
        {
          //The value at index 1 is not used
        }
        if (options.Length > 2)
        {
          diskPath = options[2];
        }
        if (options.Length >3 )
        {
          appNames = options[3];
        }
        if (options.Length >4 )
        {
          appPool = options[4];
        }

        //Remove trailing backslash
        if (diskPath.EndsWith("\\"))
        {
          // Trailing backslashes are trimmed so the "{0}\\{1}" join below gives a single
          // separator, e.g. "C:\inetpub\wwwroot\" plus "SilverlightViewer" becomes
          // "C:\inetpub\wwwroot\SilverlightViewer".
          diskPath = diskPath.TrimEnd('\\');
        }

        //Prepare to get a list of website information
        SetupUtility su = new SetupUtility();
        // The lookup below is called before the null check; it handles a null list by returning a
        // placeholder object.
        ArrayList ar = su.GetWebSiteInformation();
        
        //Get the selected website informationm
        WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteID);

        //If the list is not null, create web applications using the MSI selection
        if (ar != null)
        {
          //Split the web app name list - could be multiple web apps, such as
          //SilverlightViewer, JavaScriptViewer, etc...
          string[] webAppNames = appNames.Split(new char[] {','});

          //Loop through each web app and create it along with any others listed
          for (int i = 0; i < webAppNames.Length; i++)
          { 
            // Each application gets its own subfolder under diskPath, named after the app.
            // CreateWebApplication skips any name that already exists and returns false, and that
            // result is not checked here.
            su.CreateWebApplication(swi.Name, webAppNames[i], 
              string.Format("{0}\\{1}", diskPath, webAppNames[i]), appPool);

            session.Log(
              string.Format("Web Site: {0}, Web Application {1}, Disk path: {2}, Application ApplicationPool: {3}",
              swi.Name, webAppNames[i], string.Format("{0}\\{1}", diskPath, webAppNames[i]), appPool));
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End CreateWebApp");
      }
      catch (Exception err)
      {
        session.Log("CreateWebApp Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Creates a IIS web application within web site that points directly to the web app disk path.
    /// A web application name and a web app disk path is required as an input parameters.
    /// </summary>
    /// <remarks>
    /// The following Custom Action Data VALUE must be provided by the caller.
    /// Site ID|(not used)|Web App Disk Path|Web App Names|Application Pool
    /// Ex: 1|ArcGIS|C:\inetpub\wwwroot\ArcGIS|ArcGIS|DefaultAppPool
    /// </remarks>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult SDSWebApp(Session session)
    {
      try
      {
        session.Log("Begin CreateWebApp");

        //Set defaults
        string siteID = "1";
        string diskPath = "C:\\inetpub\\wwwroot\\";
        string appNames = "SilverlightViewer";
        string appPool = "DefaultAppPool";

        //Get the CustomActionData MSI property form which to extract the data
        string value = session["CustomActionData"];
        session.Log(string.Format("CustomActionData: {0}", value));

        // Same field layout as CreateWebApp: "SiteID|unused|DiskPath|AppNames|AppPool".
        string[] options = value.Split('|');

        if (options.Length > 0)
        {
          siteID = options[0];
        }
        if (options.Length > 1)
        {
          //The value at index 1 is not used
        }
        if (options.Length > 2)
        {
          diskPath = options[2];
        }
        if (options.Length > 3)
        {
          appNames = options[3];
        }
        if (options.Length > 4)
        {
          appPool = options[4];
        }

        //Remove trailing backslash
        if (diskPath.EndsWith("\\"))
        {
          diskPath = diskPath.TrimEnd('\\');
        }

        //Prepare to get a list of website information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        //Get the selected website informationm
        WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteID);

        //If the list is not null, create web applications using the MSI selection
        if (ar != null)
        {
          //Split the web app name list - could be multiple web apps, such as
          //SilverlightViewer, JavaScriptViewer, etc...
          string[] webAppNames = appNames.Split(new char[] { ',' });

          //Loop through each web app and create it along with any others listed
          for (int i = 0; i < webAppNames.Length; i++)
          {
            // Unlike CreateWebApp, every listed name is pointed at diskPath itself, with no
            // per-app subfolder.
            su.CreateWebApplication(swi.Name, webAppNames[i],
              string.Format("{0}", diskPath), appPool);

            session.Log(
              string.Format("Web Site: {0}, Web Application {1}, Disk path: {2}, Application ApplicationPool: {3}",
              swi.Name, webAppNames[i], string.Format("{0}", diskPath), appPool));
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End CreateWebApp");
      }
      catch (Exception err)
      {
        session.Log("CreateWebApp Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Creates a Virtual Directory within a web site folder.  
    /// </summary>
    /// <remarks>
    /// The following Custom Action Data VALUE must be provided by the caller.
    /// Site ID|Web App Name
    /// Ex: 1234753119|ArcGIS
    /// </remarks>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult CreateVDir(Session session)
    {
      try
      {
        session.Log("Begin CreateVDir");

        //Get the CustomActionData MSI property form which to extract the data
        string value = session["CustomActionData"];
        session.Log(string.Format("CustomActionData: {0}", value));

        //Prepare to get a list of website information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          // Only exactly two fields ("SiteID|Name") are accepted; any other count is logged and
          // the action still returns Success.
          string[] webAppNames = value.Split(new char[] { '|' });

          //Create an array of a collection of web app names
          if (webAppNames.Length == 2)
          {
            string siteID = webAppNames[0];
            string webAppName = webAppNames[1];
            
            //Get the selected website information
            WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteID);

            // An ID of 0 means the lookup did not find the site, so nothing is created.
            if (swi.ID > 0)
            {
              su.CreateVirtualDirectory(swi.Name, webAppName, string.Format("{0}\\{1}", swi.DiskPath, webAppName));

              session.Log(
                  string.Format("Web site: {0}, Virtual Directory name {1}, Disk path: {2}",
                   swi.Name, webAppName, string.Format("{0}\\{1}", swi.DiskPath, webAppName)));
            }
          }
          else
          {
            session.Log("Error: Invalid CustomActionData values:" + value);
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End CreateVDir");
      }
      catch (Exception err)
      {
        session.Log("CreateVDir Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Obtains the port number for a specific web site given the web site ID.
    /// </summary>
    /// <param name="session">MSI Session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult GetSitePort(Session session)
    {
      try
      {
        session.Log("Begin GetSitePort");

        //Get WEBSITE_ID MSI property form which to extract the data
        string siteIdSelection = session["WEBSITE_ID"];
        session.Log("WEBSITE_ID: " + siteIdSelection);

        //Get PORT MSI property form which to extract the data
        string portSelection = session["PORT"];
        session.Log("PORT: " + portSelection);

        //Get a list of web site information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          //Get the port number only when user has not entered one
          if (portSelection == "80")
          {
            //Get the web site information object given the site id as key.
            WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteIdSelection);
            // The site port is copied only while PORT still holds "80", which is treated as "not
            // entered by the user". A site whose ID is not found leaves PORT as "".
            session["PORT"] = swi.Port;
            session.Log("PORT: " + swi.Port);
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End GetSitePort");
      }
      catch (Exception err)
      {
        session.Log("GetSitePort Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Obtains the total number of web sites installed on a server and 
    /// saves it in MSI temporary property.
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult GetSiteCount(Session session)
    {      
      try
      {
        session.Log("Begin GetSiteCount");

        //Get a list of web site information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          //Store the first web site information
          WebsiteInformation swi = (WebsiteInformation)ar[0];
          // An empty list makes ar[0] throw, and the catch below turns that into Failure.
          session["ID_TEMP"] = swi.ID.ToString();
          session["WEBSITECOUNT"] = ar.Count.ToString();

          session.Log("First web site id: " + swi.ID.ToString());
          session.Log("Web site count: " + ar.Count.ToString());
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End GetSiteCount");
      }
      catch (Exception err)
      {
        session.Log("GetSiteCount Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Obtains the web site directory path for a specific web site given the web site ID.
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult GetSiteDirectory(Session session)
    {
      try
      {
        session.Log("Begin GetSiteDirectory");

        //Get WEBSITE_ID MSI property form which to extract the data
        string siteIdSelection = session["WEBSITE_ID"];
        session.Log("WEBSITE_ID: " + siteIdSelection);

        //Get a list of web site information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          //Get the web site information object given the site id as key.
          WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteIdSelection);

          //Store the web site directory in WEBSITE_DIR MSI property.
          session["WEBSITE_DIR"] = swi.DiskPath + "\\";

          session.Log("WEBSITE_DIR: " + swi.DiskPath);
        }
        else
        {
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End GetSiteDirectory");
      }
      catch (Exception err)
      {
        session.Log("GetSiteDirectory Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Obtains the type of protocol (bindings) of the web site, either HTTP or HTTPS.
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult GetSiteType(Session session)
    {      
      try
      {
        session.Log("Begin GetSiteType");

        //Get PORT MSI property form which to extract the data
        string portSelection = session["PORT"];
        session.Log("PORT: " + portSelection);

        //Get a list of web site information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          //Get the web site information object given the port number as key.
          WebsiteInformation swi = su.GetPortWebSiteInformation(ar, portSelection);

          //Store the protocol name in PROTOCOL MSI property.
          session["PROTOCOL"] = swi.Protocol;
          session.Log("PROTOCOL: " + swi.Protocol);
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End GetSiteType");
      }
      catch (Exception err)
      {
        session.Log("GetSiteType Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Removes a web application given the web site name and web application.
    /// </summary>
    /// <remarks>
    /// The following Custom Action Data VALUE must be provided by the caller.
    /// Site ID|Web App Name
    /// Ex: 1234753119|ArcGIS
    /// </remarks>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult DeleteWebApp(Session session)
    {      
      try
      {
        session.Log("Begin DeleteWebApp");

        //Get the CustomActionData MSI property form which to extract the data
        string value = session["CustomActionData"];
        session.Log(string.Format("CustomActionData: {0}", value));

        //Prepare to get a list of website information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          // Only exactly two fields ("SiteID|Name") are accepted; any other count is logged and
          // still returns Success.
          string[] webAppNames = value.Split(new char[] { '|' });

          //Create an array of a collection of web app names
          if (webAppNames.Length == 2)
          {
            string siteID = webAppNames[0];
            string webAppName = webAppNames[1];            

            //Get the selected website information
            WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteID);

            //Remove the web application
            bool isSuccess = su.DeleteWebApplication(swi.Name, webAppName);
            
            session.Log(
                string.Format("Delete web application {0} was {1}",
                 webAppName, (isSuccess==true?"successful":"failure")));
          }
          else
          {
            session.Log("Error: Invalid CustomActionData values:" + value);
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End DeleteWebApp");
      }
      catch (Exception err)
      {
        session.Log("DeleteWebApp Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Removes a virtual directory given the web site name and virtual directory.
    /// </summary>
    /// <remarks>
    /// The following Custom Action Data VALUE must be provided by the caller.
    /// Site ID|Web App Name
    /// Ex: 1234753119|ArcGIS
    /// </remarks>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult DeleteVirtualDirectory(Session session)
    {      
      try
      {
        session.Log("Begin DeleteVirtualDirectory");

        //Get the CustomActionData MSI property form which to extract the data
        string value = session["CustomActionData"];
        session.Log(string.Format("CustomActionData: {0}", value));

        //Prepare to get a list of website information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          string[] webAppNames = value.Split(new char[] { '|' });

          //Create an array of a collection of web app names
          if (webAppNames.Length == 2)
          {
            string siteID = webAppNames[0];
            string webAppName = webAppNames[1];           

            //Get the selected website information
            WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteID);

            //Remove the virtual directory
            bool isSuccess = su.DeleteVirtualDirectory(swi.Name, webAppName);

            session.Log(
                string.Format("Delete virtual directory {0} was {1}",
                 webAppName, (isSuccess==true?"successful":"failure")));
          }
          else
          {
            session.Log("Error: Invalid CustomActionData values:" + value);
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End DeleteVirtualDirectory");
      }
      catch (Exception err)
      {
        session.Log("DeleteVirtualDirectory Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Validates whether a virtual directory already exists.
    /// Custom action is executed before allowing user to press button "Next"
    /// on virtual directory dialog.  If virtual directory exists, then
    /// display error and make the user enter a new value.
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult ValidateVDir(Session session)
    {      
      try
      {
        bool vdirExists = true;
        session.Log("Begin ValidateVDir");

        //Get site id to verify we're checking against the correct web site
        string siteIdSelection = session["WEBSITE_ID"];
        string webAppPath = session["WEBSITE_DIR"];
        string webAppName = session["VDIRNAME"];

        session.Log("WEBSITE_ID: " + siteIdSelection);
        session.Log("WEBSITE_DIR: " + webAppPath);
        session.Log("VDIRNAME: " + webAppName);

        string vdirOrFolder = "none";

        //Get a list of web site information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          //Get the web site information object given the site id as key.
          WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteIdSelection);

          //Check if virtual directory already exists and get the folder path
          vdirExists = su.VDirExist(swi.Name, webAppName, webAppPath, ref vdirOrFolder);

          //Update the property value in the MSI 
          session["IsValidVDir"] = vdirExists == true ? "FALSE" : "TRUE";
          session["VDirOrFolder"] = vdirOrFolder;

          session.Log("VDirOrFolder: " + vdirOrFolder);

          //Check virtual directory existance
          if (vdirExists)
          {
            if (vdirOrFolder.Equals("Web Adaptor"))
            {
              Record record = new Record(3);
              record[1] = 27702;
              record[2] = webAppName;
              record[3] = webAppPath;
              session.Message(InstallMessage.FatalExit, record);
              return ActionResult.UserExit;
            }
            else if (vdirOrFolder.Equals("folder"))
            {
              Record record = new Record(3);
              record[1] = 27701;
              record[2] = webAppName;
              record[3] = webAppPath;
              session.Message(InstallMessage.FatalExit, record);
              return ActionResult.UserExit;
            }
            else if (vdirOrFolder.Equals("virtual directory"))
            {
              Record record = new Record(2);
              record[1] = 27702;
              record[2] = webAppName;
              session.Message(InstallMessage.FatalExit, record);
              return ActionResult.UserExit;
            }
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }

        session.Log("End ValidateVDir");
      }
      catch (Exception err)
      {
        session.Log("ValidateVDir Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Validates whether a virtual directory already exists.
    /// Custom action is executed before allowing user to press button "Next"
    /// on virtual directory dialog.  If virtual directory exists, then
    /// display error and make the user enter a new value.
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult ValidateVDirOnly(Session session)
    {
      try
      {
        bool vdirExists = true;
        session.Log("Begin ValidateVDir");

        //Get site id to verify we're checking against the correct web site
        string siteIdSelection = session["WEBSITE_ID"];
        string webAppPath = session["WEBSITE_DIR"];
        string webAppName = session["VDIRNAME"];

        session.Log("WEBSITE_ID: " + siteIdSelection);
        session.Log("WEBSITE_DIR: " + webAppPath);
        session.Log("VDIRNAME: " + webAppName);

        //Get a list of web site information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          //Get the web site information object given the site id as key.
          WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteIdSelection);

          //Check if virtual directory already exists and get the folder path
          vdirExists = su.onlyVDirExist(swi.Name, webAppName, webAppPath);

          //Update the property value in the MSI 
          session["IsValidVDir"] = vdirExists == true ? "FALSE" : "TRUE";

          //Check virtual directory existance
          if (vdirExists)
          {
            Record record = new Record(2);
            record[1] = 27701;
            record[2] = webAppName;
            session.Message(InstallMessage.FatalExit, record);
            return ActionResult.UserExit;
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }

        session.Log("End ValidateVDir");
      }
      catch (Exception err)
      {
        session.Log("ValidateVDir Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Restarts a specific web site by stopping and then starting it.</summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult RestartIIS(Session session)
    {      
      try
      {
        session.Log("Begin RestartIIS");

        //Get the CustomActionData MSI property form which to extract the data
        string siteId = session["CustomActionData"];
        session.Log(string.Format("CustomActionData: {0}", siteId));

        //Prepare to get a list of website information
        SetupUtility u = new SetupUtility();
        ArrayList ar = u.GetWebSiteInformation();

        if (ar != null)
        {
          //Get the web site information object given the site id as key.
          WebsiteInformation swi = u.GetSiteIdWebSiteInformation(ar, siteId);

          //Reset site, first stop then start site
          u.IISStart(swi.Name, false);
          u.IISStart(swi.Name, true);

        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }
        session.Log("End MsiRestartIIS");
      }
      catch (Exception err)
      {
        session.Log("RestartIIS Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Adds default document, default.aspx.
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult AddDefaultDocument(Session session)
    {      
      try
      {
        session.Log("Begin AddDefaultDocument");

        //Get webAppName MSI property form which to extract the data
        string site = session["WEBSITE_ID"];
        session.Log("WEBSITE_ID: " + site);

        //Get a list of website information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          //Get the web site information object given the site id as key.
          WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, site);

          //Add default document, default.aspx
          su.AddDefaultDocument(swi.Name, "default.aspx");
          session.Log("Added default.aspx");
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }

        session.Log("End AddDefaultDocument");
      }
      catch (Exception err)
      {
        session.Log("AddDefaultDocument Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    /// <summary>
    /// Update the web.config file for the web application.  Below is the 
    /// list of values that will be updated in the web.config file:
    /// a. AppsPhysicalDir
    /// b. AppsBaseUrl
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult UpdateWebConfig(Session session)
    {
      try
      {
        session.Log("Begin UpdateWebConfig");

        //Get values from MSI properties form which to extract the data 
        string siteId = session["WEBSITE_ID"];
        // CustomActionData carries only the web application name here; the site comes from
        // WEBSITE_ID.
        string webAppName = session["CustomActionData"];
        session.Log("WEBSITE_ID: " + siteId);
        session.Log(string.Format("CustomActionData: {0}", webAppName));

        //Get a list of website information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetWebSiteInformation();

        if (ar != null)
        {
          //Get the web site information object given the site id as key.
          WebsiteInformation swi = su.GetSiteIdWebSiteInformation(ar, siteId);

          //Get information about a specific web application
          WebsiteInformation wai = su.GetWebApplicationInformation(swi.Name, webAppName);

          // An empty DiskPath means the application was not found, so web.config is left
          // untouched.
          if (!string.IsNullOrEmpty(wai.DiskPath))
          {
            //Construct web.config file
            string webConfigFile = string.Format("{0}\\{1}", wai.DiskPath, "web.config");

            //Construct base URL
            string baseUrl = string.Format("{0}:{1}{2}", "http://localhost", wai.Port, wai.Name);
            if (wai.Port == "80")
            {
              baseUrl = string.Format("{0}{1}", "http://localhost", wai.Name);
            }

            //Update web.config values
            su.XmlUpdateElement(webConfigFile, "configuration\\appSettings",
              "", "", "add", "key", "AppsPhysicalDir", "value", wai.DiskPath);

            su.XmlUpdateElement(webConfigFile, "configuration\\appSettings",
              "", "", "add", "key", "AppsBaseUrl", "value", baseUrl);

            session.Log("Updated: " + webConfigFile);
          }
        }
        else
        {
          //Web site list is null.  Do nothing.
          session.Log("IIS: No web sites or IIS is stopped.");
        }

        session.Log("End UpdateWebConfig");
      }
      catch (Exception err)
      {
        session.Log("UpdateWebConfig Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    [CustomAction]
    public static ActionResult SetIDLETIMEOUT_II7(Session session)
    {
      // Double quotes are stripped so the name cannot end the quoted value inside the command text
      // below.
      string APP_POOL = session["APP_POOL"].Replace("\"", "");
      // Only builds command-line arguments into a property for a later action; nothing in IIS
      // changes here. An idle timeout of "00:00:00" is the value written.
      session["IDLETIMEOUT_IIS7"] = "set config -section:system.applicationHost/applicationPools /[name='\"" + APP_POOL + "\"'].processModel.idleTimeout:\"00:00:00\" /commit:apphost";
      return ActionResult.Success;
    }

    [CustomAction]
    public static ActionResult SetAPPHOST_ANONYMOUSAUTH(Session session)
    {
      // Quotes are stripped from both names because each is placed inside a quoted location path.
      string WEBSITENAME = session["WEBSITENAME"].Replace("\"", "");
      string VDIRNAME = session["VDIRNAME"].Replace("\"", "");
      // Builds the arguments only. The location path is "site/vdir/apps/dashboard-win", e.g.
      // "Default Web Site/arcgis/apps/dashboard-win".
      session["APPHOST_ANONYMOUSAUTH"] = "set config \"" + WEBSITENAME + "/" + VDIRNAME + "/apps/dashboard-win\" -section:system.webServer/security/authentication/anonymousAuthentication /enabled:\"True\" /commit:apphost";
      return ActionResult.Success;
    }

    [CustomAction]
    public static ActionResult SetAPPHOST_WINDOWSAUTH(Session session)
    {
      string WEBSITENAME = session["WEBSITENAME"].Replace("\"", "");
      string VDIRNAME = session["VDIRNAME"].Replace("\"", "");
      // Same location path as the anonymous-auth arguments; this one sets windowsAuthentication
      // enabled to False.
      session["APPHOST_WINDOWSAUTH"] = "set config \"" + WEBSITENAME + "/" + VDIRNAME + "/apps/dashboard-win\" -section:system.webServer/security/authentication/windowsAuthentication /enabled:\"False\" /commit:apphost";
      return ActionResult.Success;
    }

    [CustomAction]
    public static ActionResult SetSSLFLAGS(Session session)
    {
      string WEBSITENAME = session["WEBSITENAME"].Replace("\"", "");
      string VDIRNAME = session["VDIRNAME"].Replace("\"", "");
      // Same location path again; this one sets sslFlags to "None".
      session["SSLFLAGS"] = "set config \"" + WEBSITENAME + "/" + VDIRNAME + "/apps/dashboard-win\" -section:system.webServer/security/access /sslFlags:\"None\" /commit:apphost";
      return ActionResult.Success;
    }

    [CustomAction]
    public static ActionResult DeleteAPPHOST_AUTH(Session session)
    {
      //Get values from MSI properties form which to extract the data
      string CUSTOM_ACTION_DATA = session["CustomActionData"];
      session.Log("Begin DeleteAPPHOST_AUTH: " + CUSTOM_ACTION_DATA);

      using (ServerManager serverManager = new ServerManager())
      {
        Configuration config = serverManager.GetApplicationHostConfiguration();
        // CustomActionData must hold the full location path to remove. This action has no
        // try/catch.
        config.RemoveLocationPath(CUSTOM_ACTION_DATA);
        serverManager.CommitChanges();
        return ActionResult.Success;
      }
    }

    /// <summary>
    /// Get the default .NET Version of the Application Pool
    /// </summary>
    /// <param name="session">MSI session</param>
    /// <returns>MSI response: success=0, failure=1603</returns>
    [CustomAction]
    public static ActionResult GetAppPoolName(Session session)
    {
      session.Log("Setting the Application Pool Default .NET Version");
      string APP_POOL_DOTNET_VER = "v4.0";

      // Get the Default .NET Verison of the Application Pool
      GetAppPoolDefaultNetVer(ref APP_POOL_DOTNET_VER);
      session.Log("Default .NET Version of the Application Pool: " + APP_POOL_DOTNET_VER);

      if (APP_POOL_DOTNET_VER == "v4.0")
      {
        // The pool name includes a space and the version suffix.
        session["APP_POOL"] = "ArcGISWebAdaptorAppPool v4.0";
      }

      //Save the Application Pool Version Number
      session["APP_POOL_NET_VER"] = "v4.0";

      return ActionResult.Success;
    }

    [CustomAction]
    public static ActionResult GetWAIISAppPoolName(Session session)
    {
      string VDIRNAME = session["VDIRNAME"];
      session.Log("Setting the Application Pool Default .NET Version");
      string APP_POOL_DOTNET_VER = "v4.0";

      // Get the Default .NET Verison of the Application Pool
      GetAppPoolDefaultNetVer(ref APP_POOL_DOTNET_VER);
      session.Log("Default .NET Version of the Application Pool: " + APP_POOL_DOTNET_VER);

      if (APP_POOL_DOTNET_VER == "v4.0")
      {
        // The pool name is the fixed prefix joined directly to VDIRNAME with no separator, e.g.
        // VDIRNAME "arcgis" gives "ArcGISWebAdaptorAppPoolarcgis".
        session["APP_POOL"] = "ArcGISWebAdaptorAppPool" + VDIRNAME;
      }

      //Save the Application Pool Version Number
      session["APP_POOL_NET_VER"] = "v4.0";

      return ActionResult.Success;
    }

    [CustomAction]
    public static ActionResult GetKubernetesAppPoolName(Session session)
    {
      string VDIRNAME = session["VDIRNAME"];
      session.Log("Setting the Application Pool Default .NET Version");
      string APP_POOL_DOTNET_VER = "v4.0";

      // Get the Default .NET Verison of the Application Pool
      GetAppPoolDefaultNetVer(ref APP_POOL_DOTNET_VER);
      session.Log("Default .NET Version of the Application Pool: " + APP_POOL_DOTNET_VER);

      if (APP_POOL_DOTNET_VER == "v4.0")
      {
        // The same pattern with a different prefix, so the two pool names never collide for the
        // same VDIRNAME.
        session["APP_POOL"] = "ArcGISWebAdaptorK8SAppPool" + VDIRNAME;
      }

      //Save the Application Pool Version Number
      session["APP_POOL_NET_VER"] = "v4.0";

      return ActionResult.Success;
    }

    /// <summary>
    /// Registers ASP.NET 4.0 to iis as a wildcard
    /// </summary>
    /// <param name="session">MSI session, CustomActionData should contain .NET version (2.0, 4.0)</param>
    /// <returns></returns>
    [CustomAction]
    public static ActionResult RegisterAspNet40(Session session)
    {
      // CustomActionData is only logged; the .NET 4 path is always used.
      string value = session["CustomActionData"];
      session.Log(string.Format("CustomActionData: {0}", value));

      string aspNetRegIISPath = "";
      string fxInstallRoot = "";
      
      //Open .NET v4.0 subkey
      string subkeyName = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

      //Get handle to subkey
      RegistryKey subkey = Registry.LocalMachine.OpenSubKey(subkeyName);

      //Check if subkey exist, if not then exit
      if (subkey == null)
      {
        session.Log(string.Format(".NET 4.0 registry key not found. Exiting."));
        return ActionResult.Failure;
      }

      //Get the full .NET 4.0 Framework install path      
      string registryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
      // If InstallPath is missing, the default text comes back, the File.Exists check below fails,
      // and the action returns Failure.
      fxInstallRoot = (string)Registry.GetValue(registryKey, "InstallPath", "ImagePath not found");
      session.Log(string.Format("InstallPath Key: {0}", fxInstallRoot));

      // Plain concatenation, so InstallPath must end with a backslash for this to form a valid
      // file path.
      aspNetRegIISPath = fxInstallRoot  + "aspnet_regiis.exe";
      session.Log(string.Format("Path to aspnet_regiis: {0}", aspNetRegIISPath));

      //Close registry key
      subkey.Close();

      //Check if the path to the aspnet_regiis file is valid
      SetupUtility su = new SetupUtility();
      if (File.Exists(aspNetRegIISPath))
      {
        session.Log(string.Format("Path to aspnet_regiis is valid. {0}", aspNetRegIISPath));

        //Launch aspnet_regiis tool
        su.LaunchProgram(aspNetRegIISPath, "-i");
      }
      else
      {
        session.Log(string.Format("Path to aspnet_regiis is not valid. {0}", aspNetRegIISPath));
        return ActionResult.Failure;
      }
            
      return ActionResult.Success;
    }

    /// <summary>
    /// Method to obtain a list of web sites listening on port 80 and store it in an ArrayList
    /// that can be used in a combo box to allow end user to select a web site.
    /// </summary>
    /// <param name="session">MSI Session</param>
    /// <returns>MSI Action Result</returns>
    [CustomAction]
    public static ActionResult GetPort80SiteInfo(Session session)
    {      
      try
      {
        session.Log("Begin GetPort80SiteInfo");

        //Get a list of web site information
        SetupUtility su = new SetupUtility();
        ArrayList ar = su.GetPort80Information();

        //Check to make sure web site to listening on port 80
        if (ar != null && ar.Count == 0)
        {          
          session["IIS_ERROR"] = "TRUE";
          session.Log(" A website must be configured and started on port 80.");
        }
        else if (ar != null)
        {            
          //Store the first web site information
          WebsiteInformation swi = (WebsiteInformation)ar[0];
          // When several port 80 sites exist, the first one in IIS order is used.
          session["SITE_ID"] = swi.ID.ToString();
          session.Log("First web site id: " + swi.ID.ToString());
        }
        else
        {          
          session.Log("IIS: No web sites or IIS is stopped.");
          session.Log("End GetPort80SiteInfo");
        }        
      }
      catch (Exception err)
      {
        session.Log("GetPort80SiteInfo Exception: " + err.ToString());
        return ActionResult.Failure;
      }
      return ActionResult.Success;
    }

    [CustomAction]
    public static ActionResult ResetIIS(Session session)
    {
      //Launch iisreset
      string exeName = "iisreset.exe";
      SetupUtility su = new SetupUtility();     
      // /noforce asks iisreset not to force-stop services that don't stop on their own. The result
      // is not checked.
      su.LaunchProgram(exeName, "/noforce");
      return ActionResult.Success;
    }
    
    /// <summary>
    /// Gets the Default .Net Version of the Application pool. 
    /// The version is always v4.0.
    /// </summary>
    public static void GetAppPoolDefaultNetVer(ref string dotNetVer)
    {
      // The ServerManager is created and disposed; the version is fixed regardless of the
      // machine.
      new ServerManager().Dispose();

      //It is a .Net 4.0 machine - no need to check the app pool.
      dotNetVer = "v4.0";
    }

    /// <summary>
    /// Stores web site information in ListBox MSI table using the IIS
    /// web site information object obtained from the web site.
    /// </summary>
    /// <param name="siteInformation">Web site information object from IIS</param>
    /// <param name="order">Order the row it will be inserted in ListBox table</param>
    /// <param name="listBoxView">ListBox view object used to query MSI ListBox table</param>
    /// <param name="msiProdLang">MSI product language</param>    
    public static void StoreWebSiteDataInListBoxTable(WebsiteInformation siteInformation, int order,
      View listBoxView, string msiProdLang)
    {
      //Store web site information in ListBox MSI table
      Record recordLB = new Record(4);
      // Columns are Property, Order, Value, Text. The Value is "Name,Port,ID", e.g. "Default Web
      // Site,80,1"; the rest of the code reads the id back out of this string.
      recordLB[1] = "WEBSITELIST";
      recordLB[2] = order;
      recordLB[3] = string.Format("{0},{1},{2}", siteInformation.Name, siteInformation.Port, siteInformation.ID);

      //Check if the MSI is in Arabic and display the message accordingly
      if (msiProdLang == "1025")
      {
        // Same data in a different display layout: "Name - Port" instead of "Name (Port)".
        recordLB[4] = string.Format("{0} - {1}", siteInformation.Name, siteInformation.Port);
      }
      else
      {
        recordLB[4] = string.Format("{0} ({1})", siteInformation.Name, siteInformation.Port);
      }
      
      //Save the record in the MSI ListBox table
      listBoxView.Modify(ViewModifyMode.InsertTemporary, recordLB);

      //Execute the view so we do not keep it forever as
      //MSIDBOPEN_CREATEDIRECT
      listBoxView.Execute(recordLB);
    }

    /// <summary>
    /// Obtains a list of installed web sites on a specific machine
    /// </summary>
    /// <returns>An ArrayList of web sites or 
    /// null if IIS is stopped or does not contain web sites</returns>
    public ArrayList GetWebSiteInformation()
    {
      //Assume that no web sites are found
      ArrayList siteInfoList = null;
      
      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        // The result is null only when IIS reports no sites. Otherwise there is one entry per
        // IP/port/host binding, so a site with two bindings appears twice with the same ID.
        if (serverMgr != null)
        {
          if (serverMgr.Sites.Count > 0)
          {
            //Regardless of the site state we must create a list of web sites
            siteInfoList = new ArrayList();

            //Obtain the list of web sites
            SiteCollection sites = serverMgr.Sites;

            //Loop through the list of web sites
            WebsiteInformation siteInformation;

            foreach (Site site in sites)
            {
              foreach (Binding binding in site.Bindings)
              {
                if (binding.IsIPPortHostBinding)
                {
                  siteInformation = new WebsiteInformation();
                  siteInformation.Name = site.Name;
                  siteInformation.ID = site.Id;

                  if (site.Applications != null)
                  {
                    // Reads the root application's root folder, with environment variables such as
                    // %SystemDrive% expanded.
                    siteInformation.DiskPath = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                    siteInformation.ApplicationPool = site.Applications["/"].ApplicationPoolName;
                  }
                

                  //Obtain web site properties
                  foreach (ConfigurationAttribute attr in binding.Attributes)
                  {
                    CultureInfo ci = new CultureInfo("en-US", false);
                    if (attr.Name.ToLower(ci).Equals("bindinginformation"))
                    {
                      siteInformation.Protocol = binding.Protocol;
                      // A non-empty Port means this object already went into the list from an
                      // earlier bindingInformation attribute, so a fresh object is started rather
                      // than overwriting that entry.
                      if (!string.IsNullOrEmpty(siteInformation.Port))
                      {
                        siteInformation = new WebsiteInformation();
                        siteInformation.Name = site.Name;
                        siteInformation.ID = site.Id;
                        if (site.Applications != null)
                        {
                          siteInformation.DiskPath = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                          siteInformation.ApplicationPool = site.Applications["/"].ApplicationPoolName;
                        }
                      }

                      string s = attr.Value as string;
                      if (!string.IsNullOrEmpty(s))
                      {
                        s = s.Trim();
                        // bindingInformation has the form "IP:port:host", e.g. "*:8080:" gives IP
                        // "*", Port "8080", Header "".
                        string[] splits = s.Split(':');
                        if (splits.Length >= 1)
                        {
                          siteInformation.IP = splits[0];
                        }
                        if (splits.Length >= 2)
                        {
                          siteInformation.Port = splits[1];
                        }
                        if (splits.Length >= 3)
                        {
                          siteInformation.Header = splits[2];
                        }
                      }
                      // An entry is added even when the binding string is empty; its Port then
                      // stays "".
                      siteInfoList.Add(siteInformation);
                    }
                  }
                }
              }
            }
          }
        }
      }
      return siteInfoList;
    }

    /// <summary>
    /// Obtains information about one web application. It is a reflection of 
    /// WebsiteInformation object but it contains an additional constructor
    /// </summary>
    /// <param name="webSite">web site name</param>
    /// <param name="webAppName">web application name, such as ArcGIS</param>
    /// <returns>An instance of WebsiteInformation object</returns>
    public WebsiteInformation GetWebApplicationInformation(string webSite, string webAppName)
    {
      //Web site information object
      WebsiteInformation siteInfo = new WebsiteInformation();

      //Make sure that web application contains forward slashes
      webAppName = webAppName.Replace('\\', '/');

      //Add forward slash in web app name
      if (!webAppName.StartsWith("/"))
      {
        // IIS application paths are keyed with a leading slash, e.g. "ArcGIS" becomes "/ArcGIS".
        webAppName = "/" + webAppName;
      }

      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        if (serverMgr != null)
        {
          Site site = serverMgr.Sites[webSite];
          if (site != null)
          {
            Application app = site.Applications[webAppName];
            if (app != null)
            {
              siteInfo.ID = site.Id;
              // Name holds the application path (leading "/"), not the site name; UpdateWebConfig
              // uses it to build the URL.
              siteInfo.Name = app.Path;
              siteInfo.DiskPath = Environment.ExpandEnvironmentVariables(app.VirtualDirectories["/"].PhysicalPath);
              siteInfo.ApplicationPool = app.ApplicationPoolName;
              siteInfo.Protocol = app.EnabledProtocols;

              //Obtain web site properties
              foreach (Binding binding in site.Bindings)
              {
                if (binding.IsIPPortHostBinding)
                {
                  foreach (ConfigurationAttribute attr in binding.Attributes)
                  {
                    if (attr.Name.ToLower().Equals("bindinginformation"))
                    {
                      string s = attr.Value as string;
                      if (!string.IsNullOrEmpty(s))
                      {
                        s = s.Trim();
                        string[] splits = s.Split(':');
                        if (splits.Length >= 1)
                        {
                          siteInfo.IP = splits[0];
                        }
                        if (splits.Length >= 2)
                        {
                          // With several bindings, the last IP/port/host binding wins.
                          siteInfo.Port = splits[1];
                        }
                        if (splits.Length >= 3)
                        {
                          siteInfo.Header = splits[2];
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      // An unknown site or application returns the object with empty fields and ID 0.
      return siteInfo;
    }

    /// <summary>
    /// Obtains information about one web site given it ID using an existing
    /// and populated list of web sites.  If the list is not 
    /// populated then it will return an empty object.  If
    /// web site id is not found then an empty object is also returned.
    /// </summary>
    /// <param name="listSiteInformation">An existing list of web site objects</param>
    /// <param name="siteID">Web site id used as a key to search the list of web sites</param>
    /// <returns>An instance of WebsiteInformation object</returns>
    public WebsiteInformation GetSiteIdWebSiteInformation(ArrayList listSiteInformation, string siteID)
    {
      //Web site information object
      WebsiteInformation siteInfo = new WebsiteInformation();

      if (listSiteInformation == null)
      {
        // A null list gives a placeholder with ID 0, so callers checking ID treat it as not found.
        siteInfo.Name = "No IIS Websites";
        siteInfo.DiskPath = "C:\\inetpub\\wwwroot";
        return siteInfo;
      }

      //Assume that site id is valid
      long lSiteId = 0;

      //Get the site id using the site string
      if (long.TryParse(siteID, out lSiteId))
      {
        //Loop through the list of web sites        
        for (int i = 0; i < listSiteInformation.Count; i++)
        {
          //Get one web site information object
          WebsiteInformation swi = (WebsiteInformation)listSiteInformation[i];

          //Compare site object name with site string
          if (lSiteId == swi.ID)
          {
            // This is the list element itself, so changes to the result also change the list
            // entry. With duplicate IDs from multiple bindings, the first one wins.
            siteInfo = swi;
            break;
          }
        }
      }

      //Web site ID was not found.  This is an error
      if (siteInfo.ID <= 0)
      {
        // ID stays 0 here and Name becomes error text. Callers that pass Name to IIS then find no
        // site and do nothing.
        siteInfo.Name = string.Format("Error: Web site ID {0} not found", siteID);
      }
      return siteInfo;
    }

    /// <summary>
    /// Obtains information about one web site given the port number using an existing
    /// and populated list of web sites.  If the list is not 
    /// populated then it will return an empty object.  If
    /// web site port number is not found then an empty object is also returned.
    /// </summary>
    /// <param name="listSiteInformation">An existing list of web site objects</param>
    /// <param name="port">Web site used as a key to search the list of web sites</param>
    /// <returns>An instance of WebsiteInformation object</returns>
    public WebsiteInformation GetPortWebSiteInformation(ArrayList listSiteInformation, string port)
    {
      //Web site information object
      WebsiteInformation siteInfo = new WebsiteInformation();

      if (listSiteInformation == null)
      {
        siteInfo.Name = "No IIS Websites";
        siteInfo.DiskPath = "C:\\inetpub\\wwwroot";
        return siteInfo;
      }

      //Loop through the list of web sites        
      for (int i = 0; i < listSiteInformation.Count; i++)
      {
        //Get one web site information object
        WebsiteInformation swi = (WebsiteInformation)listSiteInformation[i];

        //Compare site object name with site string
        if (port == swi.Port)
        {
          siteInfo = swi;
          break;
        }
      }
      
      //Web site ID was not found.  This is an error
      if (siteInfo.ID <= 0)
      {
        siteInfo.Name = string.Format("Error: Port {0} not found", port);
      }
      return siteInfo;
    }

    /// <summary>
    /// Creates a web application in IIS.
    /// </summary>
    /// <param name="webSite">Web site name</param>
    /// <param name="webAppName">Web application name</param>
    /// <param name="webAppDiskPath">Web application disk path</param>
    /// <param name="webAppPool">Web application pool name, such as DefaultAppPool</param>
    /// <returns>True if successful otherwise false</returns>
    public bool CreateWebApplication(string webSite, string webAppName, string webAppDiskPath, string webAppPool)
    {
      //Assume default add to IIS web application
      bool success = false;

      //Make sure that web application contains forward slashes
      webAppName = webAppName.Replace('\\', '/');

      //Add forward slash in web app name
      if (!webAppName.StartsWith("/"))
      {
        // Leading slash required by the Applications indexer, e.g. "SilverlightViewer" becomes
        // "/SilverlightViewer".
        webAppName = "/" + webAppName;
      }

      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        if (serverMgr != null)
        {
          Site site = serverMgr.Sites[webSite];
          if (site != null)
          {
            Application app = site.Applications[webAppName];
            // An existing application is left as it is and the method returns false.
            if (app == null)
            {
              Application appWebSite = site.Applications.Add(webAppName, webAppDiskPath);
              if (appWebSite != null)
              {
                appWebSite.ApplicationPoolName = webAppPool;
                // The pool is assigned before commit so the application is saved with it in one
                // write.
                serverMgr.CommitChanges();
                success = true;
              }
            }
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Creates a virtual directory in IIS.
    /// </summary>
    /// <param name="webSite">Web site name</param>
    /// <param name="webAppName">Virtual directory name</param>
    /// <param name="webAppDiskPath">Virtual directory disk path</param>    
    /// <returns>True if successful otherwise false</returns>
    public bool CreateVirtualDirectory(string webSite, string webAppName, string webAppDiskPath)
    {
      //Assume default add virtual directory to IIS web site.
      bool success = false;

      //Make sure that virtual directory contains forward slashes
      webAppName = webAppName.Replace('\\', '/');

      //Add forward slash
      if (!webAppName.StartsWith("/"))
      {
        webAppName = "/" + webAppName;
      }

      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        if (serverMgr != null)
        {
          Site site = serverMgr.Sites[webSite];
          if (site != null)
          {
            Application app = site.Applications[webAppName];
            if (app == null)
            {
              // The virtual directory goes under the root application, not under a new
              // application.
              Application appWebSite = site.Applications["/"];
              if (appWebSite != null)
              {
                appWebSite.VirtualDirectories.Add(webAppName, webAppDiskPath);
                serverMgr.CommitChanges();
                success = true;
              }
            }
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Removes a specific web application from IIS.
    /// </summary>
    /// <param name="webSite">web site name</param>
    /// <param name="webAppName">web application name to remove</param>
    /// <returns>True if successful otherwise false</returns>
    public bool DeleteWebApplication(string webSite, string webAppName)
    {
      //Assume default web application has not been removed
      bool success = false;

      //Make sure that web application contains forward slashes
      webAppName = webAppName.Replace('\\', '/');

      //Ensure that there is a forward slash in the web app name
      if (!webAppName.StartsWith("/"))
      {
        webAppName = "/" + webAppName;
      }

      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        if (serverMgr != null)
        {
          Site site = serverMgr.Sites[webSite];
          if (site != null)
          {
            Application app = site.Applications[webAppName];
            if (app != null)
            {
              //Remove web application
              site.Applications.Remove(app);
              serverMgr.CommitChanges();

              success = true;
            }            
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Removes a specific virtual directory from IIS.
    /// </summary>
    /// <param name="webSite">web site name</param>
    /// <param name="webAppName">virtual directory to remove</param>
    /// <returns>True if successful otherwise false</returns>
    public bool DeleteVirtualDirectory(string webSite, string webAppName)
    {
      //Assume default virtual directory has not been removed
      bool success = false;

      //Make sure that virtual directory contains forward slashes
      webAppName = webAppName.Replace('\\', '/');

      //Ensure that there is a forward slash in the virtual directory name
      if (!webAppName.StartsWith("/"))
      {
        webAppName = "/" + webAppName;
      }

      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        if (serverMgr != null)
        {
          Site site = serverMgr.Sites[webSite];
          if (site != null)
          {
            Application app = site.Applications["/"];
            if (app != null)
            {
              //Remove virtual directory
              VirtualDirectory vDir = app.VirtualDirectories[webAppName];
              if (vDir != null)
              {
                app.VirtualDirectories.Remove(vDir);
                serverMgr.CommitChanges();

                success = true;
              }
            }
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Adds a default document (web page) to a specific web site.
    /// </summary>
    /// <param name="webSite">web site name</param>
    /// <param name="defaultDocument">default document file name</param>
    /// <returns>Always false</returns>
    public bool AddDefaultDocument(string webSite, string defaultDocument)
    {
      //Return value is never changed
      bool success = false;

      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        // The configuration is read at the site level, so the change applies to the whole site.
        Microsoft.Web.Administration.Configuration config = serverMgr.GetWebConfiguration(webSite);
        
        //Enable default document in web site
        ConfigurationSection defaultDocumentSection = config.GetSection("system.webServer/defaultDocument");
        defaultDocumentSection["enabled"] = true;

        // Configure (and possibly overrides) the list of default documents
        ConfigurationElementCollection filesCollection = defaultDocumentSection.GetCollection("files");

        // Add the document on top of the default list of default documents.
        ConfigurationElement fileElement = filesCollection.CreateElement("add");

        fileElement["value"] = defaultDocument;
        // Index 0 puts the document first, so it is tried before the inherited defaults. Running
        // this twice inserts the entry again.
        filesCollection.AddAt(0, fileElement);
        
        serverMgr.CommitChanges();
      }
      return success;
    }

    /// <summary>
    /// Checks if the Virtual Directory already exists for a web application
    /// Returns True if exists otherwise false.
    /// </summary>
    /// <param name="webSite">Web site name</param>
    /// <param name="webAppName">Virtual Directory for Web Site</param>
    /// <param name="pathVDir">Default path of VDir(i.e 'C:\inetpub\wwwroot\')</param>
    /// <param name="VDirFolder">>Return variable storing 'none', 'Web Adaptor', 'folder', or 'virtual directory'</param>
    /// <returns>True if exist otherwise false</returns>
    public bool VDirExist(string webSite, string webAppName, string pathVDir, ref string VDirFolder)
    {
      //Assume that web application does not exist
      bool exist = false;

      //Assume we don't have a valid web adaptor
      //Check for a web adaptor config file in the path - needed 
      //to overwrite an existing 10.0 and 10.1 web adaptor
      bool validWA = false;
      // Built before the slash normalization below, using the raw name. pathVDir is expected to
      // end with a backslash, e.g. "C:\inetpub\wwwroot\" plus "arcgis".
      string webAdaptorConfigPath = pathVDir + webAppName + "\\WebAdaptor.config";
      if (System.IO.File.Exists(webAdaptorConfigPath))
      {
        validWA = true;
      }

      //Make sure that web application contains forward slashes
      webAppName = webAppName.Replace('\\', '/');
      
      //Add forward slash in web app name
      if (!webAppName.StartsWith("/"))
      {
        webAppName = "/" + webAppName;
      }      

      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        if (serverMgr != null)
        {
          Site site = serverMgr.Sites[webSite];
          if (site != null)
          {
            //Get the root web application "/"
            Application app = site.Applications["/"];
            if (app != null)
            {
              //Look for a virtual directory
              VirtualDirectory vDir = app.VirtualDirectories[webAppName];

              //Look for a web app
              Application webApplication = site.Applications[webAppName];
                            
              //Ensure that attributes or web application are locally stored, which means
              //that they are explicitly defined and not inherited from applicationHost.config
              if (vDir != null && vDir.IsLocallyStored == true)
              {
                exist = true;
                VDirFolder = "virtual directory";
              }
              else if (webApplication != null && webApplication.IsLocallyStored == true && validWA != false)
              {
                exist = true;
                VDirFolder = "Web Adaptor";
              }
              else if (webApplication != null && webApplication.IsLocallyStored == true)
              {
                exist = true;
                VDirFolder = "virtual directory";
              }
              else
              {
                //Check if a folder exists in the disk
                string webAppNameStripped = webAppName.TrimStart('/');
                webAppNameStripped = webAppNameStripped.Replace('/', '\\');
                // Slashes are turned back into backslashes for the disk check, e.g. "/a/b" becomes
                // "a\b".
                String folderPath = Path.Combine(pathVDir, webAppNameStripped);
                if (Directory.Exists(folderPath) == true)
                {
                  exist = true;
                  VDirFolder = "folder";
                }
              }
            }
          }
        }
      }
      // VDirFolder keeps the caller's value when nothing matches.
      return exist;
    }

    /// <summary>
    /// Checks if the Virtual Directory already exists for a web application
    /// Returns True if exists otherwise false.
    /// </summary>
    /// <param name="webSite">Web site name</param>
    /// <param name="webAppName">Virtual Directory for Web Site</param>
    /// <param name="pathVDir">Default path of VDir(i.e 'C:\inetpub\wwwroot\')</param>
    /// <returns>True if exist otherwise false</returns>
    public bool onlyVDirExist(string webSite, string webAppName, string pathVDir)
    {
      //Assume that web application does not exist
      bool exist = false;

      //Make sure that web application contains forward slashes
      webAppName = webAppName.Replace('\\', '/');

      //Add forward slash in web app name
      if (!webAppName.StartsWith("/"))
      {
        webAppName = "/" + webAppName;
      }

      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        if (serverMgr != null)
        {
          Site site = serverMgr.Sites[webSite];
          if (site != null)
          {
            //Get the root web application "/"
            Application app = site.Applications["/"];
            if (app != null)
            {
              //Look for a virtual directory
              VirtualDirectory vDir = app.VirtualDirectories[webAppName];

              //Look for a web app
              Application webApplication = site.Applications[webAppName];

              //Ensure that attributes or web application are locally stored, which means
              //that they are explicitly defined and not inherited from applicationHost.config
              if (vDir != null && vDir.IsLocallyStored == true)
              {
                exist = true;
              }
              else if (webApplication != null && webApplication.IsLocallyStored == true)
              {
                exist = true;
              }              
            }
          }
        }
      }
      return exist;
    }

    /// <summary>
    /// Starts web a specific site in IIS.
    /// </summary>
    /// <param name="webSite">Web site name</param>
    /// <param name="start">True to start web site otherwise stop.</param>
    public void IISStart(string webSite, bool start)
    {
      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        if (serverMgr != null)
        {
          //Get the specific web site object
          Site site = serverMgr.Sites[webSite];
          if (site != null)
          {
            try
            {
              //Send message with data regarding progress
              string msg = string.Format("{0} Web site: {1}", start == true ? "Start" : "Stop", site.Name);
              // Progress and errors go to the Windows event log, not the MSI log.
              WriteToEventLog(msg, false);

              if (start)
              {
                //Start web site
                site.Start();
              }
              else
              {
                //Stop web site
                site.Stop();
              }

              //Send message with data regarding progress
              msg = string.Format("{0} successfully.  Web site: {1}",
                start == true ? "Started" : "Stopped", site.Name);
              WriteToEventLog(msg, false);
            }
            catch (Exception err)
            {
              // Exceptions stop here and are only logged, so callers never see a failed start or
              // stop.
              WriteToEventLog(err.Message, true);
            }
          }
          else
          {
            WriteToEventLog(webSite + " does not exist.", false);
          }
        }
      }
    }

    /// <summary>
    /// Update an element node attribute in an xml file.
    /// </summary>
    /// <remarks>
    /// 1. elementNode is an element xml node under which a node should be searched for.
    ///    It represents a search scope.  If a node is not found then update will not be
    ///    performed.  Ex: configuration\system.webServer\handlers
    ///
    /// 2. elementNodeName is an name of an element attribute under which we are searching
    ///    a node.  Ex: modules.  This is an optional value.  If not provided then this
    ///    value is ignored.
    ///
    /// 3. elementNodeValue is a value of an element attribute.
    ///    Ex: <modules runAllManagedModulesForAllRequests="true">
    ///    <modules> is the element name and "runAllManagedModulesForAllRequests" is the
    ///    element name. "true" is the element value.
    ///    If element value is not provided then this value ignored and the search
    ///    moves to the next step.
    ///
    /// 4. elementKey is a xml element that will be updated.  Ex: add
    ///    Ex: <add name="ArcGISRedirect" value="true">
    ///
    /// 5. elementKeyName is an xml element attribute key name.
    ///    Ex: name="ArcGISRedirect".  This value is required.  If not provided then
    ///    no update is performed.
    ///    
    /// 6. elementKeyValue is the value of elementKeyName that must match to update the element.
    ///    Ex: ArcGISRedirect.
    ///    
    /// 7. elementUpdateName is the name of an attribute whose value must be updated.
    ///    Ex: value="true".  The name is "value".  The value or update is "true".
    ///    
    /// 8. elementUpdateValue is the new value that will be assigned to elementUpdateName.
    ///    Ex: value="true".  The name is "value".  The value or update is "true".
    ///    
    /// Example 1.
    ///    elementNode = config\system.webServer\httpRedirect    
    /// Example 2.
    ///    elementNode = configuration\system.webServer
    ///    elementNodeName = modules
    /// Example 3.
    ///    elementNode = configuration
    ///    elementNodeName = configSections
    ///    elementNodeValue = configuration.webappConfigurationSettings.configSectionsList
    /// Example 3.
    ///    elementNode = configuration
    ///    elementNodeName = configSections
    ///    elementNodeValue = add    
    /// </remarks>
    /// <param name="filePath">Full path to xml file</param>
    /// <param name="elementNode">Xml parent node</param>
    /// <param name="elementNodeName">Xml element attribute name  - Ex:name</param>
    /// <param name="elementNodeNameValue">Xml element attribute value</param>
    /// <param name="elementKey">Xml element to update</param>
    /// <param name="elementKeyName">Xml element attribute name - Ex: key</param>
    /// <param name="elementKeyValue">Xml element attribute value</param>
    /// <param name="elementUpdateName">Xml element attribute value to update - Ex: value</param>
    /// <param name="elementUpdateValue">Xml element attribute update value</param>
    /// <returns>True if the element was updated otherwise false</returns>
    public bool XmlUpdateElement(string filePath, string elementNode,
      string elementNodeName, string elementNodeNameValue,
      string elementKey, string elementKeyName,
      string elementKeyValue, string elementUpdateName,
      string elementUpdateValue)
    {
      //Default update element return value
      bool success = false;

      //Reject empty file path values
      if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
      {
        // Returns false without throwing when the file is missing.
        return success = false;
      }
      
      //Load xml configuration file
      XmlDocument doc = new XmlDocument();
      doc.Load(filePath);

      //Xml element node
      XmlNode eleNode = null;
      
      //Replace \\ with / only for xml search
      elementNode = elementNode.Replace('\\', '/');

      //Search for element Node
      foreach (XmlNode node in doc.SelectNodes(elementNode))
      {
        // With no attribute filter, the first node matching the path is the scope.
        if (string.IsNullOrEmpty(elementNodeName))
        {
          eleNode = node;
        }
        else
        {
          //Search in xml attributes
          foreach (XmlAttribute attr in node.Attributes)
          {
            if (attr.Name.Equals(elementNodeName) && attr.Value.Equals(elementNodeNameValue))
            {
              eleNode = node;
              break;
            }
          }
        }
        //Break out if element node is not null
        if (eleNode != null)
          break;
      }
      
      //Element node was not found. Exiting...
      if (eleNode == null)
      {
        return success = false;
      }

      //Element is not found. Exiting...
      if (eleNode != null &&
        string.IsNullOrEmpty(elementKeyName))
      {
        // Without a key attribute name no element can be matched, so nothing is updated.
        return success = false;
      }

      //Search for element to update
      foreach (XmlNode node in eleNode.SelectNodes(elementKey))
      {
        foreach (XmlAttribute keyAttr in node.Attributes)
        {
          //Look for element key: Ex: "name" in <add name="ArcGISRedirect" value="true">          
          if (keyAttr.Name.Equals(elementKeyName) && keyAttr.Value.Equals(elementKeyValue))
          {
            //Search for element to update
            foreach (XmlAttribute attr in node.Attributes)
            {
              //Search for "value" from < name="ArcGISRedirect" value="true">
              if (attr.Name.Equals(elementUpdateName))
              {
                //update the attribute value: <add name="ArcGISRedirect" value='false'>
                attr.Value = elementUpdateValue;

                //Save the updated xml file
                doc.Save(filePath);

                //Indicate that update was successful
                success = true;

                break;
              }
            }
          }
          //Break out if xml update was successful
          if (success)
            break;
        }
        //Break out if xml update was successful
        if (success)
          break;
      }
      return success;
    }

    /// <summary>
    /// Writes event to the event viewer.
    /// </summary>
    /// <remarks>
    /// Registry location
    /// HKLM\SYSTEM\CurrentControlSet\services\EventLog\Application
    /// </remarks>
    /// <param name="eventMsg">Event message</param>
    /// <param name="typeError">True for error otherwise false for information</param>
    public void WriteToEventLog(string eventMsg, bool typeError)
    {
      EventLog evtLog = new EventLog();
      if (evtLog != null)
      {
        //Set event source
        evtLog.Source = "ESRI ixbeZa";
        if (typeError)
        {
          evtLog.WriteEntry(eventMsg, EventLogEntryType.Error);
        }
        else
        {
          evtLog.WriteEntry(eventMsg, EventLogEntryType.Information);
        }
      }
    }

    /// <summary>
    /// Executes a program with a maximum of 30 seconds wait time.  After 30 seconds it stops waiting
    /// for the process and moves on.  This method is used to execute programs like iisreset that do not provide
    /// a predictable wait time.
    /// </summary>
    /// <param name="ExeName">Program to execute - Ex: iisreset.exe</param>
    /// <param name="arguments">Command argument, such as /restart</param>
    public void LaunchProgram(string ExeName, string arguments)
    {
      ProcessStartInfo startInfo = new ProcessStartInfo();
      startInfo.Arguments = arguments;
      startInfo.FileName = ExeName;
      startInfo.WindowStyle = ProcessWindowStyle.Hidden;
      startInfo.CreateNoWindow = true;

      using (Process process = Process.Start(startInfo))
      {
        // After 30000 ms the method returns while the process may still be running; it is not
        // killed.
        process.WaitForExit(30000);
      }
    }

    /// <summary>
    /// Obtains a list of installed web sites listening on port 80 only.
    /// </summary>
    /// <returns>An ArrayList of web sites or 
    /// an empty ArrayList if there are no web sites on port 80.
    /// null if IIS is stopped or does not contain web sites</returns>
    public ArrayList GetPort80Information()
    {
      //Assume that no web sites are found
      ArrayList siteInfoList = null;

      //Create an instance of the web server manager
      using (ServerManager serverMgr = new ServerManager())
      {
        if (serverMgr != null)
        {
          if (serverMgr.Sites.Count > 0)
          {
            //Regardless of the site state we must create a list of web sites
            siteInfoList = new ArrayList();

            //Obtain the list of web sites
            SiteCollection sites = serverMgr.Sites;
            
            //Loop through the list of web sites
            WebsiteInformation siteInformation;

            foreach (Site site in sites)
            {
              foreach (Binding binding in site.Bindings)
              {
                if (binding.IsIPPortHostBinding)
                {
                  siteInformation = new WebsiteInformation();
                  siteInformation.Name = site.Name;
                  siteInformation.ID = site.Id;
                  // The state is read once per binding; stopped sites are filtered out below.
                  ObjectState siteState = site.State;
                  if (site.Applications != null)
                  {
                    siteInformation.DiskPath = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                    siteInformation.ApplicationPool = site.Applications["/"].ApplicationPoolName;
                  }
                  
                  //Obtain web site properties
                  foreach (ConfigurationAttribute attr in binding.Attributes)
                  {
                    CultureInfo ci = new CultureInfo("en-US", false);
                    if (attr.Name.ToLower(ci).Equals("bindinginformation"))
                    {
                      siteInformation.Protocol = binding.Protocol;
                      // As in GetWebSiteInformation, a fresh object is started when this one
                      // already holds a port.
                      if (!string.IsNullOrEmpty(siteInformation.Port))
                      {
                        siteInformation = new WebsiteInformation();
                        siteInformation.Name = site.Name;
                        siteInformation.ID = site.Id;
                        if (site.Applications != null)
                        {
                          siteInformation.DiskPath = Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                          siteInformation.ApplicationPool = site.Applications["/"].ApplicationPoolName;
                        }
                      }

                      string s = attr.Value as string;
                      if (!string.IsNullOrEmpty(s))
                      {
                        s = s.Trim();
                        string[] splits = s.Split(':');
                        if (splits.Length >= 1)
                        {
                          siteInformation.IP = splits[0];
                        }
                        if (splits.Length >= 2)
                        {
                          siteInformation.Port = splits[1];
                        }
                        if (splits.Length >= 3)
                        {
                          siteInformation.Header = splits[2];
                        }
                      }

                      // Only started sites with port exactly "80" are kept; the list may end up
                      // empty but not null.
                      if (siteState == ObjectState.Started && siteInformation.Port == "80")
                      {
                        siteInfoList.Add(siteInformation);
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      return siteInfoList;
    }
    
    /// <summary>
    /// IIS web site information class
    /// </summary>
    public class WebsiteInformation
    {
      /// <summary>
      /// ID 0 is the not-found marker used by the lookups. Every string starts as "" so comparisons
      /// and concatenation never meet null.
      /// </summary>
      public long ID;
      public string Name;
      public string DiskPath;
      public string IP;
      public string Port;
      public string Header;
      public string Protocol;
      public string ApplicationPool;
      public WebsiteInformation()
      {
        ID = 0;
        Name = string.Empty;
        DiskPath = string.Empty;
        IP = string.Empty;
        Port = string.Empty;
        Header = string.Empty;
        Protocol = string.Empty;
        ApplicationPool = string.Empty;
      }

      public override string ToString()
      {
        return
          string.Format(
                "ID: {0}, Name: {1}, Disk Path: {2}, IP: {3}, Port: {4}, Header: {5}, Protocol: {6}, Application Pool: {7}",
                this.ID, this.Name, this.DiskPath, this.IP, this.Port, this.Header, this.Protocol, this.ApplicationPool);
      }
    }
  }
}
