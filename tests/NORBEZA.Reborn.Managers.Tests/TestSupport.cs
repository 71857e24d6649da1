/*
 * Provides the shared helpers for these tests: a local HTTP server and fresh temporary folders.
 * The server's accept loop runs in the background and records each request's path, Host header and
 * user agent in a thread-safe bag before passing the context to a handler the test supplies. Tests
 * build that handler with Serve or Reply. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The tests share the program folder's files (launcher.log, game_config.ini) and the library's
// static download settings, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORBEZA.Reborn.Managers.Tests
{
    /// <summary>
    /// An HttpListener on a free local port that answers every request with the handler and
    /// records what was asked.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LocalHttpServer(Action<HttpListenerContext> handler)
        {
            // The port is fixed before the prefix is added, so the listener and BaseUrl agree on
            // it.
            Port = FreePort();
            // "*" accepts a request whose Host header names another host.
            _listener.Prefixes.Add($"http://*:{Port}/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // Once Dispose closes the listener, GetContextAsync throws, and returning here
                    // ends the loop quietly.
                    try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                    catch { return; }
                    // The request is recorded before the handler runs, so a test can see it while
                    // the handler is still blocked.
                    Requests.Add(context.Request.Url.AbsolutePath + " Host=" + context.Request.Headers["Host"] + " UA=" + context.Request.UserAgent);
                    // If the handler throws, the connection is aborted, so the client gets a
                    // dropped connection instead of waiting.
                    try { handler(context); }
                    catch { context.Response.Abort(); }
                }
            });
        }

        public int Port { get; }

        public string BaseUrl => $"http://127.0.0.1:{Port}";

        public ConcurrentBag<string> Requests { get; } = new ConcurrentBag<string>();

        public static Action<HttpListenerContext> Serve(string path, byte[] body)
        {
            // Only an exact path match gets 200 with the body; any other path gets 404 with no
            // body.
            return context => Reply(context, context.Request.Url.AbsolutePath == path ? 200 : 404, body);
        }

        public static void Reply(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            // A body is written only for 200, so callers may pass null for other statuses, as
            // Reply(context, 404, null) does.
            if (status == 200)
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, and the probe is stopped so the
            // caller can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    internal static class TestFiles
    {
        public static string NewFolder()
        {
            // Each call makes a new GUID-named subfolder under the temp "reborn-tests" folder, so
            // tests never share files.
            string folder = Path.Combine(Path.GetTempPath(), "reborn-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
    }
}
