/*
 * Downloads a file through a hidden WebView2 browser control and leaves it at the destination
 * path. The control is placed on the caller's form, gets its own browser environment with QUIC
 * turned off, and navigates to the URL. Three outcomes then race. A browser download can be
 * redirected to a .partial file and moved into place. A navigation can load as a page, whose bytes
 * are fetched again by script and returned as base64. Or a timeout can end the wait. Every await
 * uses ConfigureAwait(true), so a call made on the UI thread resumes there. The control and the
 * partial file are cleaned up on every exit path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NORBEZA.Reborn.Managers;

namespace Updater
{
    internal static class ChromiumDownloadHelper
    {
        /// <summary>
        /// Progress is reported only at fixed points (5, 40 and 100), because neither path counts
        /// bytes as they arrive. timeoutMs defaults to 600000, which is ten minutes.
        /// </summary>
        public static async Task DownloadFileAsync(
            Form host,
            string url,
            string destinationPath,
            Action<string> log,
            Action<int> reportProgress,
            int timeoutMs = 600000)
        {
            if (host == null)
                throw new ArgumentNullException(nameof(host));

            WebView2LoaderBootstrap.EnsureLoaderAvailable();

            string dir = Path.GetDirectoryName(destinationPath);
            if (!String.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Stale copies are removed first, so the final File.Move does not find an existing
            // destination file and a leftover .partial cannot pass for a new download.
            String tempPath = destinationPath + ".partial";
            TryDelete(tempPath);
            TryDelete(destinationPath);

            // The control is 1 by 1 pixel and hidden. It lives on the host form only for this call
            // and is removed and disposed in the finally block.
            WebView2 view = new WebView2
            {
                Width = 1,
                Height = 1,
                Visible = false,
            };

            host.Controls.Add(view);

            try
            {
                // The browser profile sits in a fixed folder under the local application data
                // directory and is created if absent, so every call reuses the same profile.
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TorreLio", "UpdaterWebView2");
                Directory.CreateDirectory(userData);

                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions("--disable-quic");
                // A null browser folder makes WebView2 use the installed runtime. The options
                // string adds a browser switch that disables QUIC, so requests go over TCP.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData, options)
                    .ConfigureAwait(true);
                await view.EnsureCoreWebView2Async(env).ConfigureAwait(true);
                CoreWebView2 core = view.CoreWebView2 ?? throw new InvalidOperationException("WebView2 CoreWebView2 is null.");

                // Continuations run asynchronously, so completing a source inside a WebView2 event
                // handler does not run the awaiting code inline within that handler.
                TaskCompletionSource<String> downloadTcs =
                    new TaskCompletionSource<String>(TaskCreationOptions.RunContinuationsAsynchronously);
                TaskCompletionSource<Boolean> navigationTcs =
                    new TaskCompletionSource<Boolean>(TaskCreationOptions.RunContinuationsAsynchronously);
                Boolean downloadStarted = false;

                // Setting Handled with a fixed ResultFilePath takes over the browser's own
                // download handling and saves the bytes to tempPath. Only the Completed and
                // Interrupted states end the wait; other state changes are ignored.
                core.DownloadStarting += delegate(Object s, CoreWebView2DownloadStartingEventArgs e)
                {
                    downloadStarted = true;
                    e.ResultFilePath = tempPath;
                    e.Handled = true;

                    CoreWebView2DownloadOperation op = e.DownloadOperation;
                    op.StateChanged += delegate
                    {
                        try
                        {
                            if (op.State == CoreWebView2DownloadState.Completed)
                            {
                                downloadTcs.TrySetResult(tempPath);
                            }
                            else if (op.State == CoreWebView2DownloadState.Interrupted)
                            {
                                downloadTcs.TrySetException(new IOException(
                                    "Chromium download interrupted: " + op.InterruptReason));
                            }
                        }
                        catch (Exception ex)
                        {
                            downloadTcs.TrySetException(ex);
                        }
                    };
                };

                // Once a download has begun, navigation results are ignored, so only the download
                // or the timeout can end the wait. Before that, the page load's success or failure
                // picks the branch below.
                core.NavigationCompleted += delegate(Object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    if (downloadStarted)
                        return;
                    navigationTcs.TrySetResult(e.IsSuccess);
                };

                log?.Invoke("Downloading update via WebView2 Chromium fallback...");
                reportProgress?.Invoke(5);

                core.Navigate(url);

                // Whichever task finishes first decides the outcome and the others are left
                // unawaited. If the delay wins, control falls through to the TimeoutException at
                // the end.
                Task completed = await Task.WhenAny(
                    downloadTcs.Task,
                    navigationTcs.Task,
                    Task.Delay(timeoutMs)).ConfigureAwait(true);

                if (completed == downloadTcs.Task)
                {
                    string downloaded = await downloadTcs.Task.ConfigureAwait(true);

                    // A completed download is accepted only when the file exists and holds at
                    // least one byte.
                    if (!File.Exists(downloaded) || new FileInfo(downloaded).Length <= 0)
                        throw new IOException("Chromium download completed but file is missing/empty.");

                    File.Move(downloaded, destinationPath);
                    reportProgress?.Invoke(100);
                    log?.Invoke(String.Format("Chromium download completed ({0} bytes).",
                        new FileInfo(destinationPath).Length));
                    return;
                }

                if (completed == navigationTcs.Task)
                {
                    bool ok = await navigationTcs.Task.ConfigureAwait(true);
                    if (!ok)
                        throw new IOException("Chromium navigation failed for update zip.");

                    // The script requests the current page again with caching off and converts the
                    // body to base64. String.fromCharCode.apply is fed 0x8000 (32768) bytes at a
                    // time to bound each call's argument count, so a 100000-byte body takes four
                    // calls, the last with 1696 bytes. A non-OK status throws inside the promise.
                    const string scriptFetch = @"
                        (async function() {
                            const r = await fetch(location.href, { cache: 'no-store' });
                            if (!r.ok) throw new Error('HTTP ' + r.status);
                            const buf = await r.arrayBuffer();
                            const bytes = new Uint8Array(buf);
                            let binary = '';
                            const chunk = 0x8000;
                            for (let i = 0; i < bytes.length; i += chunk) {
                                binary += String.fromCharCode.apply(null, bytes.subarray(i, i + chunk));
                            }
                            return btoa(binary);
                        })();";

                    reportProgress?.Invoke(40);
                    // The string produced by the promise is decoded as base64 and written straight
                    // to destinationPath, with no .partial step.
                    string base64 = await WebView2HttpFallback.EvaluatePromiseAsync(core, scriptFetch).ConfigureAwait(true);
                    if (String.IsNullOrWhiteSpace(base64))
                        throw new IOException("Chromium fetch returned empty update payload.");

                    byte[] bytes = Convert.FromBase64String(base64);
                    File.WriteAllBytes(destinationPath, bytes);
                    reportProgress?.Invoke(100);
                    log?.Invoke(String.Format("Chromium fetch completed ({0} bytes).", bytes.Length));
                    return;
                }

                throw new TimeoutException("Chromium update download timed out.");
            }
            finally
            {
                try
                {
                    host.Controls.Remove(view);
                    view.Dispose();
                }
                catch
                {
                }

                // This runs on every exit path. After a successful move the temp file is already
                // gone; otherwise any leftover .partial is removed. Disposal errors are swallowed
                // so they cannot replace the exception already in flight.
                TryDelete(tempPath);
            }
        }

        /// <summary>
        /// All failures are ignored, so a locked or missing file never stops the download, and
        /// callers cannot tell whether the deletion happened.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
