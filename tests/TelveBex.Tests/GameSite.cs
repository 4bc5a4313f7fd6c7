/*
 * Runs an HttpListener on a loopback port chosen when it is built, and one background thread
 * answers the requests one at a time. A test either fills Files before it triggers requests or
 * sets Handler to take over every response. Serve reads Files under a lock on the dictionary
 * itself. Dispose closes the listener, which ends that thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Drametra.Tests
{
    // The test's own web server on 127.0.0.1: serves Files by path (404 for any other), or hands
    // each request to Handler when one is set.
    internal sealed class GameSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
        public Action<HttpListenerContext> Handler;
        public readonly string Url;

        public GameSite()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            var t = new Thread(Serve);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused loopback port, which is read and released.
        /// The tests also use such a port as an address where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose has closed the listener, and returning here ends
                // the thread.
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    if (Handler != null)
                    {
                        // The handler owns the response and closes it itself, so continue skips
                        // the Close below.
                        Handler(c);
                        continue;
                    }
                    string body;
                    lock (Files) Files.TryGetValue(c.Request.Url.AbsolutePath, out body);
                    // The lookup is by path alone, so a query string is ignored, and an unknown
                    // path gets a 404 with an empty body.
                    if (body == null) c.Response.StatusCode = 404;
                    else Write(c, Encoding.UTF8.GetBytes(body));
                    c.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public static void Write(HttpListenerContext c, byte[] body)
        {
            c.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
