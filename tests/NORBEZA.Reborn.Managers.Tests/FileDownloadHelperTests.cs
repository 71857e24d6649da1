/*
 * Tests the file download helper and the OpenSSL curl helper against local HTTP servers and a raw
 * TCP listener. They cover a normal string and file download, a 404 that must leave an existing
 * file alone, reaching an unresolvable host through DNS-over-HTTPS, cancellation while a server
 * stays silent, the fallback chain that ends at curl, and curl's own HTTP error and timeout.
 * Static hooks such as OnFallbackUsed and DnsOverHttpsResolver.ResolverUrls are shared between
 * tests, so each test sets them and puts them back when it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NORBEZA.Reborn.Managers.Tests
{
    public class FileDownloadHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own folder from
        /// TestFiles.NewFolder.
        /// </summary>
        private readonly string _folder = TestFiles.NewFolder();
        /// <summary>
        /// Collects the fallback messages; the curl test reads them to see which steps were taken.
        /// </summary>
        private readonly List<string> _fallbacks = new List<string>();

        public FileDownloadHelperTests()
        {
            // OnFallbackUsed is static, so Dispose clears it again and no later test writes into
            // this instance's list.
            FileDownloadHelper.OnFallbackUsed = _fallbacks.Add;
        }

        public void Dispose()
        {
            FileDownloadHelper.OnFallbackUsed = null;
        }

        [Fact]
        public async Task Downloads_FromLocalServer_ReturnBodyAndCommitFile()
        {
            // The byte cast wraps (i = 256 gives 0), so the body is a repeating 0..255 pattern of
            // known length.
            byte[] patch = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            // Every path except /patch.pk2 gets the small XML body, which covers
            // /patcher_config.xml.
            using (var server = new LocalHttpServer(context => LocalHttpServer.Reply(context, 200,
                context.Request.Url.AbsolutePath == "/patch.pk2" ? patch : TestFiles.Utf8("<Versions />"))))
            {
                // The destination sits in a data subfolder under the test folder, so the download
                // has to write into a nested path.
                string destination = Path.Combine(_folder, "data", "patch.pk2");
                var progress = new List<int>();

                string body = await FileDownloadHelper.DownloadStringAsync(server.BaseUrl + "/patcher_config.xml");
                long bytes = await FileDownloadHelper.DownloadToFileAsync(server.BaseUrl + "/patch.pk2", destination, null, progress.Add);

                Assert.Equal("<Versions />", body);
                Assert.Equal(patch.Length, bytes);
                Assert.Equal(patch, File.ReadAllBytes(destination));
                // Progress must end at 100, and the temp file beside the destination must be gone
                // once the download is committed.
                Assert.Equal(100, progress.Last());
                Assert.False(File.Exists(destination + FileDownloadHelper.TempDownloadExtension));
            }
        }

        [Fact]
        public async Task DownloadToFile_Failure_LeavesDestinationUntouchedAndNoTempFile()
        {
            string destination = Path.Combine(_folder, "patch.pk2");
            // This content is checked afterwards to show that a failed download left the file
            // unchanged.
            File.WriteAllText(destination, "good old file");
            using (var server = new LocalHttpServer(context => LocalHttpServer.Reply(context, 404, null)))
            {
                var error = await Assert.ThrowsAsync<WebException>(() =>
                    FileDownloadHelper.DownloadToFileAsync(server.BaseUrl + "/patch.pk2", destination, null, null));

                // A 404 surfaces as a WebException that IsFileNotFoundError recognises.
                Assert.True(FileDownloadHelper.IsFileNotFoundError(error));
                Assert.Equal("good old file", File.ReadAllText(destination));
                Assert.False(File.Exists(destination + FileDownloadHelper.TempDownloadExtension));
            }
        }

        [Fact]
        public async Task UnresolvableHost_IsReachedThroughDnsOverHttpsWithOriginalHostHeader()
        {
            // The reserved .invalid domain never resolves through the system resolver, so the
            // request can only reach the server through DNS-over-HTTPS.
            const string host = "patch.reborn.invalid";
            // The answer lists a type 5 record before the type 1 record, so the address must come
            // from the type 1 (A) entry, as QueryResolver filters it. Any other query gets Status
            // 3 and no Answer.
            using (var resolver = new LocalHttpServer(context => LocalHttpServer.Reply(context, 200, TestFiles.Utf8(
                context.Request.QueryString["name"] == host && context.Request.QueryString["type"] == "A"
                    ? "{\"Status\":0,\"Answer\":[{\"name\":\"" + host + ".\",\"type\":5,\"data\":\"cdn.reborn.invalid.\"},{\"name\":\"" + host + ".\",\"type\":1,\"data\":\"127.0.0.1\"}]}"
                    : "{\"Status\":3}"))))
            using (var server = new LocalHttpServer(LocalHttpServer.Serve("/patcher_config.xml", TestFiles.Utf8("<Versions />"))))
            {
                // ResolverUrls is static, so the old list is saved here and restored in the
                // finally block.
                string[] resolverUrls = DnsOverHttpsResolver.ResolverUrls;
                // No server is started on the FreePort port, so the first resolver throws and
                // TryResolveIpv4's loop moves on to the second.
                DnsOverHttpsResolver.ResolverUrls = new[] { $"http://127.0.0.1:{LocalHttpServer.FreePort()}/dns-query", resolver.BaseUrl + "/dns-query" };
                try
                {
                    string body = await FileDownloadHelper.DownloadStringAsync($"http://{host}:{server.Port}/patcher_config.xml");

                    Assert.Equal("<Versions />", body);
                    // The server saw the original name in the Host header, not the address.
                    Assert.Contains($"/patcher_config.xml Host={host} UA=Mozilla/5.0", server.Requests);
                    // The resolved host is also kept for Chromium as a MAP rule from
                    // BuildHostResolverRulesArgument.
                    Assert.Contains($"--host-resolver-rules=\"MAP {host} 127.0.0.1\"", WebView2BrowserArgs.AdditionalBrowserArguments);
                }
                finally
                {
                    DnsOverHttpsResolver.ResolverUrls = resolverUrls;
                }
            }
        }

        /// <summary>
        /// The server takes each request and answers nothing until the test ends.
        /// </summary>
        [Fact]
        public async Task SilentServer_CancelledStringAndFileDownloads_StopAtOnce()
        {
            string destination = Path.Combine(_folder, "patch.pk2");
            // Each handler blocks on release, so no reply is sent until the finally block sets it.
            using (var release = new ManualResetEventSlim())
            using (var server = new LocalHttpServer(context =>
            {
                release.Wait();
                LocalHttpServer.Reply(context, 200, TestFiles.Utf8("late"));
            }))
            using (var cancel = new CancellationTokenSource(500))
            {
                try
                {
                    Task stringDownload = FileDownloadHelper.DownloadStringAsync(server.BaseUrl + "/patcher_config.xml", cancellationToken: cancel.Token);
                    Task fileDownload = FileDownloadHelper.DownloadToFileAsync(server.BaseUrl + "/patch.pk2", destination, null, null, cancellationToken: cancel.Token);
                    // Waits at most 5 s; downloads that honour cancellation finish long before
                    // that.
                    await Task.WhenAny(Task.WhenAll(stringDownload, fileDownload), Task.Delay(5000));

                    Assert.True(stringDownload.IsCompleted && fileDownload.IsCompleted, "a download went on after cancellation");
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stringDownload);
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => fileDownload);
                    Assert.False(File.Exists(destination));
                }
                finally
                {
                    // Lets the blocked handlers send their replies and finish before the server is
                    // disposed.
                    release.Set();
                }
            }
        }

        /// <summary>
        /// The native client's connection is closed before any answer; curl, known by its user
        /// agent, is answered.
        /// </summary>
        [Fact]
        public async Task ConnectionDroppedForNativeClient_GoesThroughIpv4AndChromiumStepsToCurl()
        {
            byte[] patch = TestFiles.Utf8("patch bytes for curl");
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // The accept loop never returns on its own; server.Stop in the finally block makes
            // AcceptTcpClient throw, which ends the task.
            _ = Task.Run(() =>
            {
                while (true)
                {
                    using (TcpClient client = server.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        var request = new byte[8192];
                        string text = Encoding.ASCII.GetString(request, 0, stream.Read(request, 0, request.Length));
                        // A request without curl's user agent gets no answer: the client is
                        // disposed and its connection closed.
                        if (text.IndexOf("User-Agent: curl/", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // Content-Length and Connection: close tell curl where the body ends.
                        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {patch.Length}\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(patch, 0, patch.Length);
                    }
                }
            });
            try
            {
                string destination = Path.Combine(_folder, "patch.pk2");
                var progress = new List<int>();
                var watch = Stopwatch.StartNew();

                long bytes = await FileDownloadHelper.DownloadToFileAsync(
                    $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/patch.pk2", destination, "Launcher/1.0", progress.Add);

                Assert.True(watch.ElapsedMilliseconds < 10000, $"took {watch.ElapsedMilliseconds} ms");
                Assert.Equal(patch, File.ReadAllBytes(destination));
                Assert.Equal(patch.Length, bytes);
                Assert.Equal(100, progress.Last());
                // Each message shows that one step of the chain was tried before curl.
                Assert.Contains(_fallbacks, m => m.Contains("retrying via IPv4-only Schannel"));
                Assert.Contains(_fallbacks, m => m.Contains("WebView2 Chromium fallback could not start"));
                Assert.Contains(_fallbacks, m => m.Contains("retrying via bundled OpenSSL curl"));
                // IsReady staying false matches the message that the Chromium step could not
                // start.
                Assert.False(WebView2HttpFallback.IsReady);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task OpenSslCurl_HttpErrorAndTimeout_ThrowWithoutTouchingDestination()
        {
            string destination = Path.Combine(_folder, "patch.pk2");
            File.WriteAllText(destination, "good old file");
            using (var server = new LocalHttpServer(context =>
            {
                // /slow waits 5 s before its 404, longer than the 1000 ms timeout below.
                if (context.Request.Url.AbsolutePath == "/slow")
                    Thread.Sleep(5000);
                LocalHttpServer.Reply(context, 404, null);
            }))
            {
                // With --fail, the 404 makes curl exit non-zero; that exit is thrown as an
                // IOException carrying curl's error text.
                var httpError = await Assert.ThrowsAsync<IOException>(() =>
                    OpenSslCurlDownloadHelper.DownloadToFileAsync(server.BaseUrl + "/patch.pk2", destination, true, null));
                var watch = Stopwatch.StartNew();
                // A timeoutMs of 1000 becomes --max-time 1 (1000 / 1000) and also cancels the
                // linked token after 1000 ms, which kills the process.
                await Assert.ThrowsAsync<TimeoutException>(() =>
                    OpenSslCurlDownloadHelper.DownloadStringAsync(server.BaseUrl + "/slow", 1000, false, CancellationToken.None));

                Assert.Contains("404", httpError.Message);
                Assert.Equal("good old file", File.ReadAllText(destination));
                Assert.False(File.Exists(destination + FileDownloadHelper.TempDownloadExtension));
                // The watch starts after the first call, so staying under 4 s shows the 5 s server
                // delay was not waited out.
                Assert.True(watch.ElapsedMilliseconds < 4000, $"took {watch.ElapsedMilliseconds} ms");
            }
        }
    }
}
