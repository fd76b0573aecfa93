/*
 * Unregisters a web adaptor from a GIS server site using settings read from an XML config file,
 * logging each step through a Windows Installer session. LoadProperties fills the static fields,
 * and execute checks them before calling unRegisterWebAdaptor. That method first posts an
 * encrypted request ID to the site URL, and if that fails it tries each listed node in turn.
 * GetAdminJsonResponse sends each request and parses the reply. setSession must be called before
 * execute, because every logging call goes through the shared session field.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Net;
using System.Web.Script.Serialization;

namespace galviNix
{
    class UnregisterWA
    {
        private static string siteUrl = string.Empty;
        /// <summary>
        /// Host names taken from the children of the Nodes element. LoadProperties only ever adds
        /// to this list and nodecount, so a second load appends to the first.
        /// </summary>
        private static ArrayList siteNodes = new ArrayList();
        /// <summary>
        /// These defaults are used when the config has no port elements. int.Parse always assigns a
        /// value, so the .Value read in unRegisterWebAdaptor never sees null.
        /// </summary>
        private static int? httpPort = 6080;
        private static int? httpsPort = 6443;
        private static int nodecount = 0;
        private static string id = string.Empty;
        private static string sharedKey = string.Empty;
        /// <summary>
        /// Compared case-insensitively against "HTTPS" to pick the port, and also used as the URI
        /// scheme for node requests.
        /// </summary>
        private static string protocol = "HTTP";
        private static Session session;

        /// <summary>
        /// Returns false if the file is missing, the XML is malformed or there is no
        /// /Config/GISServer element. Only the first such element is read, and unknown children are
        /// ignored. A non-numeric port makes int.Parse throw, and this method does not catch that.
        /// </summary>
        internal static bool LoadProperties(string filePath)
        {
            bool loaded = false;
            if (!File.Exists(filePath))
            {
                Console.WriteLine(string.Format("File {0} does not exist...", filePath));
                return false;
            }
            XmlDocument xmlDocument = new XmlDocument();
            try
            {
                xmlDocument.Load(filePath);
            }
            catch (XmlException ex)
            {
                Console.WriteLine(string.Format("Unable to load XML content from file {0} : {1}...", filePath, ex.Message));
                return false;
            }
            XmlNodeList xmlNodeList = xmlDocument.SelectNodes("/Config/GISServer");
            if (xmlNodeList.Count <= 0)
            {
                loaded = false;
            }
            else
            {
                XmlNode xmlNode = xmlNodeList[0];
                if (xmlNode.HasChildNodes)
                {
                    foreach (XmlNode childNode in xmlNode.ChildNodes)
                    {
                        // A Nodes element with no children falls through to the other names and
                        // matches none of them, so it is simply skipped.
                        if (childNode.LocalName == "Nodes" && childNode.HasChildNodes)
                        {
                            foreach (XmlNode siteNode in childNode.ChildNodes)
                            {
                                UnregisterWA.siteNodes.Add(siteNode.InnerText);
                                ++UnregisterWA.nodecount;
                            }
                        }
                        else if (childNode.LocalName == "SiteUrl")
                            UnregisterWA.siteUrl = childNode.InnerText;
                        else if (childNode.LocalName == "HttpPort")
                            UnregisterWA.httpPort = int.Parse(childNode.InnerText);
                        else if (childNode.LocalName == "HttpsPort")
                            UnregisterWA.httpsPort = int.Parse(childNode.InnerText);
                        else if (childNode.LocalName == "SharedKey")
                            UnregisterWA.sharedKey = childNode.InnerText;
                        else if (childNode.LocalName == "Id")
                            UnregisterWA.id = childNode.InnerText;
                        else if (childNode.LocalName == "Protocol")
                            UnregisterWA.protocol = childNode.InnerText;
                    }
                }
                // An existing GISServer element counts as loaded even when it is empty. execute
                // decides later whether the values are enough to act on.
                loaded = true;
            }
            return loaded;
        }

        public static void setSession(Session ssn)
        {
            UnregisterWA.session = ssn;
        }

        /// <summary>
        /// Returns true without any network call when no nodes, shared key or ID were configured. A
        /// failed unregistration returns false.
        /// </summary>
        public static bool execute(string filePath)
        {
            session.Log("Executing unregistration of WebAdaptor");
            if (!UnregisterWA.LoadProperties(filePath))
            {
                session.Log(string.Format("Unable to load Web Adaptor properties from {0}", filePath));
                return false;
            }
            if (UnregisterWA.nodecount != 0 && !string.IsNullOrEmpty(UnregisterWA.sharedKey) && !string.IsNullOrEmpty(UnregisterWA.id))
                return UnregisterWA.unRegisterWebAdaptor();
            session.Log("Empty config found, no unregistration necessary");
            return true;
        }

        /// <summary>
        /// Missing ID, key or site URL is treated as nothing to undo and returns true. Any
        /// exception outside the per-request handlers is logged and turned into false.
        /// </summary>
        internal static bool unRegisterWebAdaptor()
        {
            session.Log(string.Format("DBG: Inside unRegisterWebAdaptor with values {0} {1} ", UnregisterWA.id, UnregisterWA.siteUrl));
            try
            {
                if (string.IsNullOrEmpty(UnregisterWA.id) || string.IsNullOrEmpty(UnregisterWA.sharedKey) || string.IsNullOrEmpty(UnregisterWA.siteUrl))
                    return true;
                string sharedKeyPlainText = AesEncryptor.Decrypt(UnregisterWA.sharedKey, "");
                session.Log("DBG: Got sharedKeyPlainText");
                // The request ID is the encryption of this exact URL under the decrypted shared
                // key. Each node attempt therefore builds and encrypts its own URL instead of
                // reusing this ID.
                string unRegisterWebAdaptorUrl = UnregisterWA.siteUrl + "/arcgis/admin/system/webadaptors/" + UnregisterWA.id + "/unregister";
                session.Log(string.Format("DBG: unRegisterWebAdaptorUrl = {0}", unRegisterWebAdaptorUrl));
                // Swaps '+', '/' and '=' for '-', '_' and '.'. These three characters have special
                // meaning in URL-encoded form data, which is how postData is sent.
                string reqId = AesEncryptor.Encrypt(unRegisterWebAdaptorUrl, sharedKeyPlainText).Replace('+', '-').Replace('/', '_').Replace('=', '.');
                session.Log(string.Format("DBG: reqId = {0}", reqId));
                string status;
                string unRegisterPostData = string.Format("f=json&requestID={0}", reqId);
                session.Log(string.Format("DBG: unRegisterPostData = {0}", unRegisterPostData));
                session.Log("DBG: invoking GetAdminJsonResponse");
                // A failure or exception on the site URL is only logged. Control then falls
                // through to the per-node attempts.
                try
                {
                    JsonObject firstResponse = UnregisterWA.GetAdminJsonResponse(unRegisterWebAdaptorUrl, unRegisterPostData, UnregisterWA.id);
                    session.Log(string.Format("DBG: After GetAdminJsonResponse, result = {0}", firstResponse.ToJson()));
                    if (firstResponse.TryGetString("status", out status) && string.Compare("success", status, true) == 0)
                    {
                        session.Log("DBG: Operation succeeded, returning without iterating over nodes");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    session.Log(string.Format("DBG: Site exception caught - {0}", ex));
                }
                session.Log("DBG: Previous operation failed, iterating over nodes");
                int index = 0;
                // execute only calls this method when nodecount is non-zero, so the do-while body
                // runs at least once with a valid index.
                string[] nodes = (string[])UnregisterWA.siteNodes.ToArray(typeof(string));
                bool failed = true;
                do
                {
                    try
                    {
                        UriBuilder uriBuilder = new UriBuilder(UnregisterWA.siteUrl);
                        uriBuilder.Scheme = UnregisterWA.protocol;
                        uriBuilder.Host = nodes[index++];
                        // Example: with protocol "https" and no HttpsPort element, the port is
                        // 6443. With the default "HTTP", it is 6080.
                        uriBuilder.Port = (string.Compare("HTTPS", UnregisterWA.protocol, true) == 0 ? UnregisterWA.httpsPort : UnregisterWA.httpPort).Value;
                        string restUrl = string.Format("{0}arcgis/admin/system/webadaptors/{1}/unregister", uriBuilder, UnregisterWA.id);
                        session.Log(string.Format("DBG: unRegisterWebAdaptorUrl = {0}", restUrl));
                        string nodeReqId = AesEncryptor.Encrypt(restUrl, sharedKeyPlainText).Replace('+', '-').Replace('/', '_').Replace('=', '.');
                        session.Log(string.Format("DBG: reqId = {0}", nodeReqId));
                        string postData = string.Format("f=json&requestId={0}", nodeReqId);
                        session.Log(string.Format("DBG: unRegister POST Data = {0}", postData));
                        session.Log("DBG: Invoking GetAdminJsonResponse");
                        JsonObject jsonObject = UnregisterWA.GetAdminJsonResponse(restUrl, postData, UnregisterWA.id);
                        session.Log("DBG: AFter invoking GetAdminJsonResponse");
                        session.Log(string.Format("DBG: Got back result {0}", jsonObject.ToJson()));
                        // The first node that reports success ends the loop. Exceptions and
                        // non-success replies move on to the next node.
                        if (jsonObject.TryGetString("status", out status) && string.Compare("success", status, true) == 0)
                        {
                            session.Log("DBG: Got back success, breaking out");
                            failed = false;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Log(string.Format("DBG: Inner exception caught - {0}", ex));
                    }
                    session.Log("DBG: Got back failure, continuing to next node");
                }
                while (index < UnregisterWA.siteNodes.Count);
                if (failed)
                    session.Log("DBG: Finished iterating over nodes with no success");
                else
                    session.Log("DBG: Got success while iterating over nodes");
                return !failed;

            }
            catch (Exception ex)
            {
                session.Log(string.Format("DBG: Outer Exception caught {0}", ex));
                return false;
            }
        }

        /// <summary>
        /// Two hex digits make one byte. For example, "0aff" becomes {0x0A, 0xFF}. Convert.ToByte
        /// throws on characters that are not hex digits.
        /// </summary>
        public static byte[] HexStrToBytes(string hex)
        {
            int length = hex.Length;
            if (length % 2 != 0)
                hex = "0" + hex;
            byte[] bytes = new byte[hex.Length / 2];
            for (int index = 0; index < length; index += 2)
                bytes[index / 2] = Convert.ToByte(hex.Substring(index, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, the inverse of HexStrToBytes for
        /// even-length input. For example, {0x0A, 0xFF} becomes "0aff".
        /// </summary>
        public static string BytesToHexStr(byte[] ba)
        {
            StringBuilder stringBuilder = new StringBuilder(ba.Length * 2);
            foreach (byte num in ba)
                stringBuilder.AppendFormat("{0:x2}", num);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Sends a POST when postData is present and a plain GET otherwise. The webAdaptorID header
        /// and the 10-second timeout are set only for POST. The body is read as text and parsed
        /// into a JsonObject. HttpWebRequest throws WebException on error statuses and timeouts,
        /// and callers catch those.
        /// </summary>
        public static JsonObject GetAdminJsonResponse(string restUrl, string postData, string webadaptorid)
        {
            session.Log(string.Format("DBG: Inside GetAdminJsonResponse, restUrl={0}, postData={1}, webadaptorId={2}", restUrl, postData, webadaptorid));
            session.Log("DBG: Initializing ServicePointManager primitives to support TLS/TLS11/TLS12");
            // These ServicePointManager settings are process-wide, so they also apply to any later
            // request made by this process.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.DefaultConnectionLimit = 9999;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            session.Log("DBG: Creating HttpWebRequest");
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(restUrl);
            if (!string.IsNullOrEmpty(postData))
            {
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                WebHeaderCollection webHeaderCollection = httpWebRequest.Headers;
                session.Log(string.Format("DBG: Adding header webAdaptorId with value {0}", webadaptorid));
                webHeaderCollection.Add("webAdaptorID", webadaptorid);
                session.Log("DBG: Header List:");
                foreach (string key in webHeaderCollection.AllKeys)
                    session.Log(string.Format("DBG:\t{0} : {1}", key, webHeaderCollection[key]));
                session.Log("DBG: setting request timeout to 10s");
                // Timeout is in milliseconds, so 10000 is ten seconds per request. The site
                // attempt and each node attempt can each use the full timeout.
                httpWebRequest.Timeout = 10000;
                session.Log(string.Format("DBG: Making request {0}", httpWebRequest.ToString()));
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
                    // The byte count comes from the string length, not from the encoded array. The
                    // two match only while postData is ASCII, which holds for the characters
                    // produced here.
                    requestStream.Write(Encoding.UTF8.GetBytes(postData), 0, postData.Length);
                    requestStream.Close();
                    session.Log("DBG: Request was made successfully");
                }
            }
            session.Log("DBG: Getting response");
            using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
            {
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    string json = streamReader.ReadToEnd();
                    session.Log(string.Format("DBG: Response JSON = {0}", json));
                    return new JsonObject(json);
                }
            }
        }

        /// <summary>
        /// Runs the unregistration against a fixed IIS config path. The boolean result is ignored,
        /// and any exception that escapes, such as a port parse error, is printed to the console.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                UnregisterWA.setSession(new Session());
                UnregisterWA.execute("c:\\inetpub\\wwwroot\\arcgis\\WebAdaptor.config");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

        }
    }
}
