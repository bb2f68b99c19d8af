// Stands in for the outside services the program calls and that cannot be had here (JAMF,
// OneRoster, PowerSchool, Microsoft login and Graph): one loopback HTTP server that answers their endpoints from a JSON data
// file. It issues and checks tokens, checks client credentials and pages lists as the services do.
// Usage: Servers.exe <data.json> <port> [<https port>]; it prints "listening on <url>" and runs until stdin closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class Request
    {
        public HttpListenerRequest Http;
        public Match Route;
        public string Body;

        public string Query(string name, string fallback = "")
        {
            return Http.QueryString[name] ?? fallback;
        }

        public int QueryInt(string name, int fallback)
        {
            int value;
            return int.TryParse(Http.QueryString[name], out value) ? value : fallback;
        }

        /// <summary>
        /// The user and password of a Basic authorization header; null when there is none.
        /// </summary>
        public string[] BasicCredentials()
        {
            string auth = Http.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())).Split(new[] { ':' }, 2);
            return parts.Length == 2 ? parts : null;
        }

        public string BearerToken()
        {
            string auth = Http.Headers["Authorization"] ?? "";
            return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
        }
    }

    public class Response
    {
        public int Status = 200;
        public string Body = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        /// <summary>
        /// Where a redirect (302) sends the browser.
        /// </summary>
        public string Location;

        public static Response Json(JToken body, int status = 200)
        {
            return new Response { Status = status, Body = body?.ToString(Newtonsoft.Json.Formatting.None) ?? "" };
        }
    }

    /// <summary>
    /// Tokens a service has issued, with their expiry.
    /// </summary>
    public class Tokens
    {
        private readonly Dictionary<string, DateTime> _issued = new Dictionary<string, DateTime>();

        public string Issue(DateTime expires)
        {
            string token = Guid.NewGuid().ToString("N");
            lock (_issued)
                _issued[token] = expires;
            return token;
        }

        public bool Valid(string token)
        {
            DateTime expires;
            lock (_issued)
                return token != "" && _issued.TryGetValue(token, out expires) && expires > DateTime.UtcNow;
        }
    }

    public static class Program
    {
        public delegate Response Handler(Request request);

        private static readonly List<Tuple<string, Regex, Handler>> _routes = new List<Tuple<string, Regex, Handler>>();

        /// <summary>
        /// Adds an endpoint: the method and a pattern of the path (without the query).
        /// </summary>
        public static void Route(string method, string pathPattern, Handler handler)
        {
            _routes.Add(Tuple.Create(method, new Regex("^" + pathPattern + "/?$", RegexOptions.IgnoreCase), handler));
        }

        /// <summary>
        /// The items of a list from offset, at most count of them.
        /// </summary>
        public static JArray Page(JToken list, int offset, int count)
        {
            return new JArray(((list as JArray) ?? new JArray()).Skip(Math.Max(offset, 0)).Take(Math.Max(count, 0)));
        }

        public static int Main(string[] args)
        {
            JObject data = JObject.Parse(File.ReadAllText(args[0]));
            string prefix = "http://127.0.0.1:" + args[1] + "/";
            Jamf.Register(data["jamf"] as JObject ?? new JObject());
            OneRoster.Register(data["oneroster"] as JObject ?? new JObject());
            PowerSchool.Register(data["powerschool"] as JObject ?? new JObject());
            Microsoft.Register(data["microsoft"] as JObject ?? new JObject());
            Google.Register(data["google"] as JObject ?? new JObject());

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            // An HTTPS port as well (Microsoft's login takes only https): its certificate is
            // <port>.cer and <port>.pvk in .mono/httplistener of the application-data folder.
            if (args.Length > 2)
                listener.Prefixes.Add("https://127.0.0.1:" + args[2] + "/");
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            Console.WriteLine("listening on " + prefix);
            Console.In.ReadToEnd();
            listener.Stop();
            return 0;
        }

        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            Response response = new Response { Status = 404, Body = "{\"error\":\"not found\"}" };
            try
            {
                Request request = new Request { Http = context.Request };
                Stream body = context.Request.InputStream;
                if ((context.Request.Headers["Content-Encoding"] ?? "").Contains("gzip"))
                    body = new System.IO.Compression.GZipStream(body, System.IO.Compression.CompressionMode.Decompress);
                using (StreamReader reader = new StreamReader(body))
                    request.Body = reader.ReadToEnd();
                foreach (Tuple<string, Regex, Handler> route in _routes)
                {
                    Match match = route.Item2.Match(Regex.Replace(context.Request.Url.AbsolutePath, "/{2,}", "/"));
                    if (match.Success && route.Item1 == context.Request.HttpMethod)
                    {
                        request.Route = match;
                        response = route.Item3(request);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                response = new Response { Status = 500, Body = "{\"error\":" + JToken.FromObject(ex.Message) + "}" };
            }
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + response.Status);
            byte[] bytes = Encoding.UTF8.GetBytes(response.Body);
            context.Response.StatusCode = response.Status;
            foreach (KeyValuePair<string, string> header in response.Headers)
                context.Response.AddHeader(header.Key, header.Value);
            if (response.Location != null)
                context.Response.RedirectLocation = response.Location;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
