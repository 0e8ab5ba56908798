/*
 * Provides shared test inputs: the path of the built SamplePlugin, and a local HTTP server
 * standing in for the online catalog. CatalogServer starts once, from its static constructor on
 * first use. Its routes live in one static dictionary shared by every test, so a route set earlier
 * stays served until overwritten. Tests therefore set each route they rely on, and they do not run
 * in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MeldeRex.Tests
{
    internal static class TestFiles
    {
        /// <summary>Built by tests/SamplePlugin beside the tests.</summary>
        public static readonly string SamplePlugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SamplePlugin.dll");
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 for the online catalog. The add-in's fixed address
    /// https://plugins.example/ is redirected to it here, in the test, through WebRequest.RegisterPrefix.
    /// </summary>
    internal static class CatalogServer
    {
        public const string Site = "https://plugins.example/";
        private static readonly ConcurrentDictionary<string, (int status, byte[] body)> Routes = new();
        private static readonly string Local;

        static CatalogServer()
        {
            // Binding port 0 makes the system pick a free port, and the probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Local = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(Local + "/");
            listener.Start();
            // Requests are handled one at a time on a background thread, which does not keep the
            // test process alive.
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            // After registration, WebRequest.Create for any address starting with Site goes
            // through Redirect.
            WebRequest.RegisterPrefix(Site, new Redirect());
        }

        /// <summary>Serves the bytes at the path with status 200, or only the status when body is null.</summary>
        public static void Set(string path, byte[] body, int status = 200) => Routes[path] = (status, body);

        /// <summary>
        /// The text overload serves the UTF-8 bytes of the string.
        /// </summary>
        public static void Set(string path, string body, int status = 200) => Set(path, Encoding.UTF8.GetBytes(body), status);

        private static void Serve(HttpListener listener)
        {
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    // Routes match on the path alone, so a query string is ignored, and an unknown
                    // path gives 404 with no body.
                    var (status, body) = Routes.TryGetValue(context.Request.Url.AbsolutePath, out var route) ? route : (404, null);
                    context.Response.StatusCode = status;
                    if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                    // Closing sends the response; an error on one request is swallowed so the loop
                    // keeps serving.
                    context.Response.Close();
                }
                catch { }
            }
        }

        private class Redirect : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                // Only the path and query are kept, placed after the local server's address, so
                // Site plus plugins/w.dll becomes the local address plus /plugins/w.dll.
                var request = WebRequest.CreateHttp(Local + uri.PathAndQuery);
                request.Proxy = null;
                return request;
            }
        }
    }
}
