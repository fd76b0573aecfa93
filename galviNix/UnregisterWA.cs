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
        private static ArrayList siteNodes = new ArrayList();
        private static int? httpPort = 6080;
        private static int? httpsPort = 6443;
        private static int nodecount = 0;
        private static string id = string.Empty;
        private static string sharedKey = string.Empty;
        private static string protocol = "HTTP";
        private static Session session;

        internal static bool LoadProperties(string filePath)
        {
            bool flag = false;
            if (!File.Exists(filePath))
            {
                Console.WriteLine(string.Format("File {0} does not exist...", (object)filePath));
                flag = false;
                return flag;
            }
            XmlDocument xmlDocument = new XmlDocument();
            try
            {
                xmlDocument.Load(filePath);
            }
            catch (XmlException ex)
            {
                Console.WriteLine(string.Format("Unable to load XML content from file {0} : {1}...", (object)filePath, (object)ex.Message));
                flag = false;
                return flag;
            }
            XmlNodeList xmlNodeList = xmlDocument.SelectNodes("/Config/GISServer");
            if (xmlNodeList.Count <= 0)
            {
                flag = false;
            }
            else
            {
                XmlNode xmlNode = xmlNodeList[0];
                if (xmlNode.HasChildNodes)
                {
                    foreach (XmlNode childNode in xmlNode.ChildNodes)
                    {
                        if (childNode.LocalName == "Nodes" && childNode.HasChildNodes)
                        {
                            foreach (XmlNode childNode1 in childNode.ChildNodes)
                            {
                                UnregisterWA.siteNodes.Add((object)childNode1.InnerText);
                                ++UnregisterWA.nodecount;
                            }
                        }
                        else if (childNode.LocalName == "SiteUrl")
                            UnregisterWA.siteUrl = childNode.InnerText;
                        else if (childNode.LocalName == "HttpPort")
                        {
                            string s = childNode.InnerText;
                            UnregisterWA.httpPort = new int?(int.Parse(s));
                        }
                        else if (childNode.LocalName == "HttpsPort")
                        {
                            string s = childNode.InnerText;
                            UnregisterWA.httpsPort = new int?(int.Parse(s));
                        }
                        else if (childNode.LocalName == "SharedKey")
                            UnregisterWA.sharedKey = childNode.InnerText;
                        else if (childNode.LocalName == "Id")
                            UnregisterWA.id = childNode.InnerText;
                        else if (childNode.LocalName == "Protocol")
                            UnregisterWA.protocol = childNode.InnerText;
                    }
                }
                flag = true;
            }
            return flag;
        }

        public static void setSession(Session ssn)
        {
            UnregisterWA.session = ssn;
        }

        public static bool execute(string filePath)
        {
            session.Log("Executing unregistration of WebAdaptor");
            if (!UnregisterWA.LoadProperties(filePath))
            {
                session.Log(string.Format("Unable to load Web Adaptor properties from {0}", (object)filePath));
                return false;
            }
            if (UnregisterWA.nodecount != 0 && !string.IsNullOrEmpty(UnregisterWA.sharedKey) && !string.IsNullOrEmpty(UnregisterWA.id))
                return UnregisterWA.unRegisterWebAdaptor();
            session.Log("Empty config found, no unregistration necessary");
            return true;
        }

        internal static bool unRegisterWebAdaptor()
        {
            session.Log(string.Format("DBG: Inside unRegisterWebAdaptor with values {0} {1} ", (object) UnregisterWA.id, (object) UnregisterWA.siteUrl));
            try
            {
                if (string.IsNullOrEmpty(UnregisterWA.id) || string.IsNullOrEmpty(UnregisterWA.sharedKey) || string.IsNullOrEmpty(UnregisterWA.siteUrl))
                    return true;
                string str1 = AesEncryptor.Decrypt(UnregisterWA.sharedKey, "");
                session.Log("DBG: Got sharedKeyPlainText");
                string str2 = UnregisterWA.siteUrl + "/arcgis/admin/system/webadaptors/" + UnregisterWA.id + "/unregister";
                string str3 = AesEncryptor.Encrypt(str2, str1);
                session.Log(string.Format("DBG: unRegisterWebAdaptorUrl = {0}", (object)str2));
                string str4 = str3.Replace('+', '-').Replace('/', '_').Replace('=', '.');
                session.Log(string.Format("DBG: reqId = {0}", (object)str4));
                string key;
                string unRegisterPostData = string.Format("f=json&requestID={0}", (object)str4);
                session.Log(string.Format("DBG: unRegisterPostData = {0}", (object)unRegisterPostData));
                session.Log("DBG: invoking GetAdminJsonResponse");
                try
                {
                    JsonObject firstResponse = UnregisterWA.GetAdminJsonResponse(str2, unRegisterPostData, UnregisterWA.id);
                    string firstResult = firstResponse.ToJson();
                    session.Log(string.Format("DBG: After GetAdminJsonResponse, result = {0}", (object)firstResult));
                    if (firstResponse.TryGetString("status", out key) && string.Compare("success", key, true) == 0)
                    {
                        session.Log("DBG: Operation succeeded, returning without iterating over nodes");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    session.Log(string.Format("DBG: Site exception caught - {0}", (object)ex));
                }
                session.Log("DBG: Previous operation failed, iterating over nodes");
                int index = 0;
                string[] array = (string[])UnregisterWA.siteNodes.ToArray(typeof(string));
                bool flag = true;
                do
                {
                    try
                    {
                        UriBuilder uriBuilder = new UriBuilder(UnregisterWA.siteUrl);
                        uriBuilder.Scheme = UnregisterWA.protocol;
                        uriBuilder.Host = array[index++];
                        uriBuilder.Port = (string.Compare("HTTPS", UnregisterWA.protocol, true) == 0 ? UnregisterWA.httpsPort : UnregisterWA.httpPort).Value;
                        string restUrl = string.Format("{0}arcgis/admin/system/webadaptors/{1}/unregister", (object)uriBuilder, (object)UnregisterWA.id);
                        session.Log(string.Format("DBG: unRegisterWebAdaptorUrl = {0}", (object)restUrl));
                        string str5 = AesEncryptor.Encrypt(restUrl, str1).Replace('+', '-').Replace('/', '_').Replace('=', '.');
                        session.Log(string.Format("DBG: reqId = {0}", (object)str5));
                        string postData = string.Format("f=json&requestId={0}", (object)str5);
                        session.Log(string.Format("DBG: unRegister POST Data = {0}", (object)postData));
                        session.Log("DBG: Invoking GetAdminJsonResponse");
                        JsonObject jsonObject = UnregisterWA.GetAdminJsonResponse(restUrl, postData, UnregisterWA.id);
                        session.Log("DBG: AFter invoking GetAdminJsonResponse");
                        string str6 = jsonObject.ToJson();
                        session.Log(string.Format("DBG: Got back result {0}", (object)str6));
                        if (jsonObject.TryGetString("status", out key) && string.Compare("success", key, true) == 0)
                        {
                            session.Log("DBG: Got back success, breaking out");
                            flag = false;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Log(string.Format("DBG: Inner exception caught - {0}", (object)ex));
                    }
                    session.Log("DBG: Got back failure, continuing to next node");
                }
                while (index < UnregisterWA.siteNodes.Count);
                if (flag)
                    session.Log("DBG: Finished iterating over nodes with no success");
                else
                    session.Log("DBG: Got success while iterating over nodes");
                return !flag;

            }
            catch (Exception ex)
            {
                session.Log(string.Format("DBG: Outer Exception caught {0}", (object)ex));
                return false;
            }
        }

        public static byte[] HexStrToBytes(string hex)
        {
            int length = hex.Length;
            if (length % 2 != 0)
                hex = "0" + hex;
            byte[] numArray = new byte[hex.Length / 2];
            for (int index = 0; index < length; index += 2)
                numArray[index / 2] = Convert.ToByte(hex.Substring(index, 2), 16);
            return numArray;
        }

        public static string BytesToHexStr(byte[] ba)
        {
            StringBuilder stringBuilder = new StringBuilder(ba.Length * 2);
            foreach (byte num in ba)
                stringBuilder.AppendFormat("{0:x2}", (object)num);
            return stringBuilder.ToString();
        }

        public static JsonObject GetAdminJsonResponse(string restUrl, string postData, string webadaptorid)
        {
            session.Log(string.Format("DBG: Inside GetAdminJsonResponse, restUrl={0}, postData={1}, webadaptorId={2}", (object)restUrl, (object)postData, (object)webadaptorid));
            session.Log("DBG: Initializing ServicePointManager primitives to support TLS/TLS11/TLS12");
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
                session.Log(string.Format("DBG: Adding header webAdaptorId with value {0}", (object)webadaptorid));
                webHeaderCollection.Add("webAdaptorID", webadaptorid);
                session.Log("DBG: Header List:");
                foreach (string key in webHeaderCollection.AllKeys)
                {
                    string str = webHeaderCollection[key];
                    session.Log(string.Format("DBG:\t{0} : {1}", (object)key, (object)str));
                }
                session.Log("DBG: setting request timeout to 10s");
                httpWebRequest.Timeout = 10000;
                session.Log(string.Format("DBG: Making request {0}", (object)httpWebRequest.ToString()));
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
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
                    string s = streamReader.ReadToEnd();
                    session.Log(string.Format("DBG: Response JSON = {0}", (object)s));
                    JsonObject jsonObject = new JsonObject(s);
                    return jsonObject;
                }
            }
        }

        private static void Main(string[] args)
        {
            try
            {
                UnregisterWA.setSession(new Session());
                UnregisterWA.execute("c:\\inetpub\\wwwroot\\arcgis\\WebAdaptor.config");
            }
            catch (Exception ex)
            {
                Console.WriteLine((object)ex);
            }

        }
    }
}
