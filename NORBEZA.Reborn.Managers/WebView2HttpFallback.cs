/*
 * Starts one hidden WebView2 on a dedicated STA thread and routes Chromium downloads through it.
 * EnsureStarted caches a single start task; RunBrowserThread builds the form and control, then
 * queues StartBrowserAsync, which creates the environment and sets _isReady. Each download passes
 * RunOnBrowserThreadAsync, which throws unless the browser is ready, so callers should await
 * WaitUntilReadyAsync first. The work is marshalled to the browser thread with BeginInvoke, where
 * NavigateAndFetchAsync races a download against a finished navigation. For a page,
 * EvaluatePromiseAsync runs a fetch script in it through DevTools.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Downloads through embedded Chromium when the native HTTPS stack fails. Nothing hands it a
    /// browser, so it starts its own hidden WebView2 once, on a UI thread of its own, in an
    /// environment made with <see cref="WebView2BrowserArgs.AdditionalBrowserArguments"/>.
    /// Like the Updater's ChromiumDownloadHelper, it navigates to the URL and either saves the
    /// download that starts or fetches the page's URL from inside it.
    /// </summary>
    internal static class WebView2HttpFallback
    {
        /// <summary>
        /// Fetches again from inside the loaded page. A non-2xx status rejects with "HTTP " plus
        /// the status, which EvaluatePromiseAsync turns into an IOException.
        /// </summary>
        private const string FetchTextScript =
            "fetch(location.href, { cache: 'no-store' }).then(r => { if (!r.ok) throw new Error('HTTP ' + r.status); return r.text(); })";
        /// <summary>
        /// Bytes are turned into a binary string in 0x8000-byte slices to bound each apply call's
        /// argument count, then returned as base64 so they survive as a JSON string. For example,
        /// 100000 bytes take four slices, starting at 0, 32768, 65536 and 98304.
        /// </summary>
        private const string FetchBase64Script =
            "fetch(location.href, { cache: 'no-store' }).then(r => { if (!r.ok) throw new Error('HTTP ' + r.status); return r.arrayBuffer(); })" +
            ".then(buf => { const bytes = new Uint8Array(buf); let binary = ''; for (let i = 0; i < bytes.length; i += 0x8000) " +
            "binary += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000)); return btoa(binary); })";

        /// <summary>
        /// Guards only the creation of _startTask, so concurrent first callers share one browser
        /// thread.
        /// </summary>
        private static readonly object _startLock = new object();
        /// <summary>
        /// One permit: a single WebView2 runs one navigation at a time, and the handlers
        /// NavigateAndFetchAsync attaches would otherwise see another request's events.
        /// </summary>
        private static readonly SemaphoreSlim _navigationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set once and never reset, so a failed start is not retried; later callers get the same
        /// task with result false.
        /// </summary>
        private static Task _startTask;
        /// <summary>
        /// Created on the browser thread and used only there, through BeginInvoke.
        /// </summary>
        private static Form _hostForm;
        private static WebView2 _webView;
        /// <summary>
        /// Written on the browser thread and read from callers' threads.
        /// </summary>
        private static volatile bool _isReady;

        public static bool IsReady => _isReady;

        /// <summary>
        /// Starts the browser on first use; returns when it is ready, when starting it has failed,
        /// or when timeoutMs is up.
        /// </summary>
        public static async Task WaitUntilReadyAsync(int timeoutMs)
        {
            // Neither a timeout nor a failed start throws here; callers check IsReady. Start-up
            // goes on after a timeout, so a later call may find the browser ready.
            await Task.WhenAny(EnsureStarted(), Task.Delay(timeoutMs)).ConfigureAwait(false);
        }

        public static Task<string> DownloadStringAsync(string url, int timeoutMs)
        {
            // A null download path makes a download response fail with IOException instead of
            // being saved.
            return RunOnBrowserThreadAsync(core => NavigateAndFetchAsync(core, url, null, null, FetchTextScript), timeoutMs);
        }

        /// <summary>
        /// Writes to a temp file beside destinationPath and commits it on success; returns the byte
        /// count.
        /// </summary>
        public static async Task<long> DownloadFileAsync(string url, string destinationPath, Action<int> reportProgress, int timeoutMs)
        {
            string tempPath = destinationPath + FileDownloadHelper.TempDownloadExtension;
            // Clears any leftover temp file, so Chromium's download or the decoded bytes start
            // from nothing.
            FileDownloadHelper.SafeDelete(tempPath);
            try
            {
                string base64 = await RunOnBrowserThreadAsync(
                    core => NavigateAndFetchAsync(core, url, tempPath, reportProgress, FetchBase64Script), timeoutMs).ConfigureAwait(false);
                // Null means Chromium saved a download at tempPath itself.
                if (base64 != null)
                    File.WriteAllBytes(tempPath, Convert.FromBase64String(base64));
                FileDownloadHelper.CommitTempFile(tempPath, destinationPath);
            }
            finally
            {
                FileDownloadHelper.SafeDelete(tempPath);
            }

            // Progress from the download handler is capped at 99, so 100 means the file is
            // committed.
            reportProgress?.Invoke(100);
            return new FileInfo(destinationPath).Length;
        }

        private static Task EnsureStarted()
        {
            lock (_startLock)
            {
                if (_startTask == null)
                {
                    // Continuations run asynchronously, so awaiters do not resume inline on the
                    // browser thread when it sets the result.
                    var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // A background thread does not keep the process alive after the launcher
                    // exits.
                    var thread = new Thread(() => RunBrowserThread(started)) { IsBackground = true, Name = "WebView2HttpFallback" };
                    // WinForms controls and WebView2 need an STA thread.
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    _startTask = started.Task;
                }

                return _startTask;
            }
        }

        /// <summary>
        /// The hidden form is never shown; its handle is enough for the WebView2 and for
        /// BeginInvoke. The thread's message loop ends when the browser cannot start.
        /// </summary>
        private static void RunBrowserThread(TaskCompletionSource<bool> started)
        {
            try
            {
                _hostForm = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, Width = 1, Height = 1 };
                _webView = new WebView2 { Dock = DockStyle.Fill };
                _hostForm.Controls.Add(_webView);
                // Reading Handle creates the windows without showing them; BeginInvoke needs an
                // existing handle.
                _ = _hostForm.Handle;
                _ = _webView.Handle;
                // Queued so it runs once Application.Run pumps messages; its ConfigureAwait(true)
                // awaits keep continuations on this thread.
                _hostForm.BeginInvoke(new MethodInvoker(() => StartBrowserAsync(started)));
                // A message loop with no form; it runs until Application.ExitThread.
                Application.Run();
            }
            catch (Exception ex)
            {
                FileDownloadHelper.OnFallbackUsed?.Invoke($"WebView2 Chromium fallback could not start ({ex.Message})");
                // An exception here means the loop never started, so the thread ends.
                started.TrySetResult(false);
            }
        }

        private static async void StartBrowserAsync(TaskCompletionSource<bool> started)
        {
            try
            {
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NORBEZA.Reborn", "WebView2HttpFallback");
                Directory.CreateDirectory(userDataFolder);
                var options = new CoreWebView2EnvironmentOptions(WebView2BrowserArgs.AdditionalBrowserArguments);
                // A null browser folder means the installed WebView2 runtime is used.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options).ConfigureAwait(true);
                await _webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                // Set before completing the task, so anyone resumed by it already sees IsReady as
                // true.
                _isReady = true;
                started.TrySetResult(true);
            }
            catch (Exception ex)
            {
                FileDownloadHelper.OnFallbackUsed?.Invoke($"WebView2 Chromium fallback could not start ({ex.Message})");
                started.TrySetResult(false);
                // Ends the message loop; _isReady stays false, so RunOnBrowserThreadAsync refuses
                // later work.
                Application.ExitThread();
            }
        }

        /// <summary>
        /// One navigation at a time: the work runs on the browser's thread and is stopped when
        /// timeoutMs is up.
        /// </summary>
        private static async Task<string> RunOnBrowserThreadAsync(Func<CoreWebView2, Task<string>> work, int timeoutMs)
        {
            if (!_isReady)
                throw new InvalidOperationException("WebView2 Chromium fallback is not ready.");

            // Waiting here has no limit; timeoutMs only starts counting once this request holds
            // the gate.
            await _navigationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The async lambda cannot throw to anyone, so every outcome is moved into result.
                _hostForm.BeginInvoke(new MethodInvoker(async () =>
                {
                    try { result.TrySetResult(await work(_webView.CoreWebView2).ConfigureAwait(true)); }
                    catch (Exception ex) { result.TrySetException(ex); }
                }));

                // If the delay wins, the work is left running.
                if (await Task.WhenAny(result.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) != result.Task)
                {
                    // Stop must run on the browser thread, so it is queued; the caller gets the
                    // timeout at once.
                    _hostForm.BeginInvoke(new MethodInvoker(() => _webView.CoreWebView2.Stop()));
                    throw new TimeoutException($"WebView2 Chromium download timed out after {timeoutMs} ms.");
                }

                // Rethrows the work's own exception, such as a failed navigation or fetch.
                return await result.Task.ConfigureAwait(false);
            }
            finally
            {
                _navigationGate.Release();
            }
        }

        /// <summary>
        /// Returns the fetch script's result, or null when the navigation became a download saved
        /// at downloadPath. A download is refused when no downloadPath is given.
        /// </summary>
        private static async Task<string> NavigateAndFetchAsync(
            CoreWebView2 core, string url, string downloadPath, Action<int> reportProgress, string fetchScript)
        {
            var downloadTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var navigationTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // After a download starts, NavigationCompleted is ignored, so the download's outcome
            // alone decides the result.
            bool downloadStarted = false;

            EventHandler<CoreWebView2DownloadStartingEventArgs> onDownloadStarting = (s, e) =>
            {
                downloadStarted = true;
                if (downloadPath == null)
                {
                    e.Cancel = true;
                    downloadTcs.TrySetException(new IOException("Chromium received a download instead of a page: " + url));
                    return;
                }

                // Handled suppresses Chromium's default download UI; the file goes straight to
                // downloadPath.
                e.ResultFilePath = downloadPath;
                e.Handled = true;
                CoreWebView2DownloadOperation op = e.DownloadOperation;
                op.BytesReceivedChanged += delegate
                {
                    // TotalBytesToReceive is null or zero when the size is unknown, and then no
                    // progress is reported. For example, 512 of 2048 bytes reports 25.
                    if (op.TotalBytesToReceive > 0)
                        reportProgress?.Invoke((int)Math.Min(99, op.BytesReceived * 100 / (long)op.TotalBytesToReceive.Value));
                };
                op.StateChanged += delegate
                {
                    if (op.State == CoreWebView2DownloadState.Completed)
                        downloadTcs.TrySetResult(null);
                    else if (op.State == CoreWebView2DownloadState.Interrupted)
                        downloadTcs.TrySetException(new IOException("Chromium download interrupted: " + op.InterruptReason));
                };
            };
            EventHandler<CoreWebView2NavigationCompletedEventArgs> onNavigationCompleted = (s, e) =>
            {
                if (!downloadStarted)
                    navigationTcs.TrySetResult(e.IsSuccess);
            };

            core.DownloadStarting += onDownloadStarting;
            core.NavigationCompleted += onNavigationCompleted;
            try
            {
                core.Navigate(url);
                // Whichever finishes first decides: a saved download yields null, a loaded page
                // goes on to the fetch script.
                Task completed = await Task.WhenAny(downloadTcs.Task, navigationTcs.Task).ConfigureAwait(true);
                if (completed == downloadTcs.Task)
                    return await downloadTcs.Task.ConfigureAwait(true);
                if (!await navigationTcs.Task.ConfigureAwait(true))
                    throw new IOException("Chromium navigation failed for " + url);
                return await EvaluatePromiseAsync(core, fetchScript).ConfigureAwait(true);
            }
            finally
            {
                // Detached so the next navigation on this shared control does not fire this
                // request's handlers.
                core.DownloadStarting -= onDownloadStarting;
                core.NavigationCompleted -= onNavigationCompleted;
            }
        }

        /// <summary>
        /// ExecuteScriptAsync does not wait for a Promise, so the script runs through the DevTools
        /// Runtime.evaluate method with awaitPromise. The Updater's ChromiumDownloadHelper uses it
        /// too.
        /// </summary>
        internal static async Task<string> EvaluatePromiseAsync(CoreWebView2 core, string expression)
        {
            // The base64 body of a large file can exceed the serializer's default JSON length
            // limit.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string parameters = serializer.Serialize(new Dictionary<string, object>
            {
                ["expression"] = expression,
                ["awaitPromise"] = true,
                ["returnByValue"] = true,
            });
            string resultJson = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", parameters).ConfigureAwait(true);
            var response = serializer.Deserialize<Dictionary<string, object>>(resultJson);
            // Present when the script throws or its promise rejects, for example with "HTTP 404".
            if (response.TryGetValue("exceptionDetails", out object details))
                throw new IOException("Chromium fetch failed: " + serializer.Serialize(details));
            var result = response["result"] as Dictionary<string, object>;
            // With returnByValue the value is inside result; a result that is not a string gives
            // null.
            return result != null && result.TryGetValue("value", out object value) ? value as string : null;
        }
    }
}
