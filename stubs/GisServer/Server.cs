// Stand-in for the GIS server's adaptor unregistration:
// GisServer.exe <listener prefix> <plain shared key> [<registered id> ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using galviNix;

namespace GisServer
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string sharedKey;
        private readonly HashSet<string> registered;

        public Server(string prefix, string sharedKey, IEnumerable<string> registeredIds)
        {
            listener.Prefixes.Add(prefix);
            this.sharedKey = sharedKey;
            registered = new HashSet<string>(registeredIds);
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: GisServer.exe <listener prefix> <plain shared key> [<registered id> ...]");
                return;
            }
            Server server = new Server(args[0], args[1], args.Skip(2));
            server.Start();
            Console.WriteLine("Listening on {0}, registered: {1}", args[0], string.Join(" ", args.Skip(2)));
            Console.WriteLine("SharedKey for the config file: {0}", AesEncryptor.Encrypt(args[1], ""));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string answer = Answer(context.Request, body);
                Console.WriteLine("{0} {1} {2} -> {3}", context.Request.HttpMethod, context.Request.Url, body, answer);
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request, string body)
        {
            Match path = Regex.Match(request.Url.AbsolutePath, "/admin/system/webadaptors/([^/]+)/unregister$");
            if (request.HttpMethod != "POST" || !path.Success)
                return Error("Not found: " + request.HttpMethod + " " + request.Url.AbsolutePath);
            string id = Uri.UnescapeDataString(path.Groups[1].Value);

            string requestId = body.Split('&')
                .Select(field => field.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && pair[0].Equals("requestid", StringComparison.OrdinalIgnoreCase))
                .Select(pair => Uri.UnescapeDataString(pair[1]))
                .FirstOrDefault();
            if (requestId == null)
                return Error("Missing request id");

            string requestedUrl;
            try
            {
                requestedUrl = AesEncryptor.Decrypt(requestId.Replace('-', '+').Replace('_', '/').Replace('.', '='), sharedKey);
            }
            catch (Exception err)
            {
                return Error("Request id does not decrypt with the shared key: " + err.Message);
            }
            if (requestedUrl != request.Url.AbsoluteUri)
                return Error("Request id names " + requestedUrl + ", not " + request.Url.AbsoluteUri);
            if (!registered.Remove(id))
                return Error("Adaptor " + id + " is not registered");
            return "{\"status\":\"success\"}";
        }

        private static string Error(string why)
        {
            return "{\"status\":\"error\",\"messages\":[\"" + why.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]}";
        }
    }
}
