// Stand-in for IIS: serves an ASP.NET application folder (pages, user controls, web services,
// static files) with Mono's System.Web, over HTTP on a loopback port. Debian's xsp4 does not start
// under Mono 6.8, so this host hands each request from an HttpListener to the application's
// domain, made by System.Web.Hosting.ApplicationHost.
//
//     mono WebHost.exe <application folder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string site = Path.GetFullPath(args[0]);
            int port = int.Parse(args[1]);
            // ApplicationHost loads this assembly into the application's domain from its bin folder.
            string self = typeof(Program).Assembly.Location;
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            File.Copy(self, Path.Combine(site, "bin", Path.GetFileName(self)), true);
            Bridge bridge = (Bridge)ApplicationHost.CreateApplicationHost(typeof(Bridge), "/", site);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + site + " on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Serve(ref bridge, context, site);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                        context.Response.StatusCode = 500;
                    }
                    context.Response.Close();
                });
            }
        }

        private static void Serve(ref Bridge bridge, HttpListenerContext context, string site)
        {
            HttpListenerRequest req = context.Request;
            Request request = new Request
            {
                Verb = req.HttpMethod,
                RawUrl = req.RawUrl,
                Path = req.Url.AbsolutePath,
                Query = req.Url.Query.TrimStart('?'),
                Port = req.LocalEndPoint.Port,
                Headers = req.Headers.AllKeys.Select(k => new[] { k, req.Headers[k] }).ToArray(),
                Body = ReadAll(req.InputStream)
            };
            Response response;
            try
            {
                response = bridge.Process(request);
            }
            catch (AppDomainUnloadedException)
            {
                // ASP.NET restarts the application when its files change.
                bridge = (Bridge)ApplicationHost.CreateApplicationHost(typeof(Bridge), "/", site);
                response = bridge.Process(request);
            }
            HttpListenerResponse res = context.Response;
            res.StatusCode = response.Status;
            res.StatusDescription = response.StatusDescription;
            foreach (string[] header in response.Headers)
            {
                string name = header[0].ToLowerInvariant();
                if (name == "content-type")
                    res.ContentType = header[1];
                else if (name != "content-length" && name != "transfer-encoding" && name != "connection" && name != "keep-alive")
                    res.Headers.Add(header[0], header[1]);
            }
            res.ContentLength64 = response.Body.Length;
            res.OutputStream.Write(response.Body, 0, response.Body.Length);
        }

        private static byte[] ReadAll(Stream stream)
        {
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    [Serializable]
    public class Request
    {
        public string Verb, RawUrl, Path, Query;
        public int Port;
        public string[][] Headers;
        public byte[] Body;
    }

    [Serializable]
    public class Response
    {
        public int Status = 200;
        public string StatusDescription = "OK";
        public List<string[]> Headers = new List<string[]>();
        public byte[] Body;
    }

    /// <summary>
    /// Lives in the application's domain and runs each request through ASP.NET.
    /// </summary>
    public class Bridge : MarshalByRefObject
    {
        /// <summary>
        /// Besides the certificates the machine trusts, HTTPS calls of the application trust the one
        /// whose thumbprint MQCEN_TRUSTED_CERTIFICATE names (a test's own HTTPS stand-in).
        /// </summary>
        public Bridge()
        {
            string trusted = Environment.GetEnvironmentVariable("MQCEN_TRUSTED_CERTIFICATE");
            if (!String.IsNullOrEmpty(trusted))
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    errors == System.Net.Security.SslPolicyErrors.None || new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate).Thumbprint == trusted;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public Response Process(Request request)
        {
            WorkerRequest wr = new WorkerRequest(request);
            HttpRuntime.ProcessRequest(wr);
            wr.Done.WaitOne();
            wr.Response.Body = wr.Output.ToArray();
            return wr.Response;
        }
    }

    /// <summary>
    /// One request as ASP.NET sees it; the response is gathered in memory until EndOfRequest.
    /// </summary>
    public class WorkerRequest : SimpleWorkerRequest
    {
        private readonly Request _request;
        private readonly string _filePath;
        private readonly string _pathInfo;
        public readonly Response Response = new Response();
        public readonly MemoryStream Output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public WorkerRequest(Request request) : base("", request.Query, null)
        {
            _request = request;
            // The file path ends with the first segment that has an extension; the rest is path
            // info, as in /Dashboard.asmx/GetCount.
            string[] segments = request.Path.Split('/');
            int file = Array.FindIndex(segments, s => s.Contains("."));
            _filePath = file < 0 ? request.Path : String.Join("/", segments.Take(file + 1));
            _pathInfo = file < 0 ? "" : request.Path.Substring(_filePath.Length);
        }

        private string Header(string name)
        {
            return _request.Headers.FirstOrDefault(h => String.Equals(h[0], name, StringComparison.OrdinalIgnoreCase))?[1];
        }

        public override string GetHttpVerbName() { return _request.Verb; }
        public override string GetHttpVersion() { return "HTTP/1.1"; }
        public override string GetUriPath() { return _request.Path; }
        public override string GetFilePath() { return _filePath; }
        public override string GetPathInfo() { return _pathInfo; }
        public override string GetQueryString() { return _request.Query; }
        public override string GetRawUrl() { return _request.RawUrl; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return _request.Port; }
        public override string GetServerName() { return "127.0.0.1"; }
        public override string GetKnownRequestHeader(int index) { return Header(GetKnownRequestHeaderName(index)); }
        public override string GetUnknownRequestHeader(string name) { return Header(name); }

        public override string[][] GetUnknownRequestHeaders()
        {
            return _request.Headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return _request.Body; }
        public override int GetPreloadedEntityBodyLength() { return _request.Body.Length; }
        public override int GetTotalEntityBodyLength() { return _request.Body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        /// <summary>
        /// The whole body is read before ASP.NET sees the request and is handed over as preloaded,
        /// so there is never more to read. IIS can instead stream a body past what it preloads.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Response.Status = statusCode;
            Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            Response.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Response.Headers.Add(new[] { name, value });
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            Output.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                byte[] data = new byte[length < 0 ? file.Length - offset : length];
                int read = file.Read(data, 0, data.Length);
                Output.Write(data, 0, read);
            }
        }

        /// <summary>
        /// Flushes are ignored, so the client gets nothing until EndOfRequest, and then the whole
        /// response with its length. IIS sends flushed output at once.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }

        public override void EndOfRequest()
        {
            Done.Set();
        }
    }
}
