/*
 * Downloads text and files over HTTP(S) for the launcher and steps through a chain of transports
 * when one fails. DownloadStringAsync, DownloadStringSync and DownloadToFileAsync first honour the
 * -UseOpenSslCurl and -PreferOpenSslCurl switches, then try HttpWebRequest over Schannel. A DNS
 * failure leads to a retry against an IPv4 literal with a Host header; a TLS or send failure leads
 * to that IPv4 retry, then the WebView2 Chromium helper, then bundled OpenSSL curl. Native file
 * downloads stream into destination plus TempDownloadExtension, and CommitTempFile moves that file
 * into place only after the stream ends. Each fallback step is reported through the shared static
 * OnFallbackUsed callback, and each entry point calls EnableCompatibleTls before its first
 * request.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Shared download helpers for launcher self-updates and remote patch/file-list downloads.
    /// Downloads write to a temp file first; destination is only replaced on success so a failed
    /// attempt never leaves a partial/corrupt file alongside an existing good one.
    /// </summary>
    internal static class FileDownloadHelper
    {
        /// <summary>
        /// Suffix added to the destination path to form the temp file, so "client.pk2" downloads to
        /// "client.pk2.reborn-download" in the same directory, and CommitTempFile's move stays
        /// within that directory.
        /// </summary>
        public const string TempDownloadExtension = ".reborn-download";
        private const int ReadWriteTimeoutMs = 300000; // 5 min - large PK2s can take a while on slow links
        /// <summary>
        /// Default for string downloads: 30 s bounds the wait for response headers (through
        /// GetResponseAsync) and also each individual read of the body.
        /// </summary>
        private const int DefaultStringTimeoutMs = 30000;

        /// <summary>
        /// Optional diagnostics sink that receives retry/fallback events (Schannel failure →
        /// IPv4-only retry, Chromium, OpenSSL curl) so a failed download doesn't leave the user
        /// guessing which fallback path was tried.
        /// </summary>
        public static Action<string>? OnFallbackUsed;

        /// <summary>
        /// Requests TLS 1.2 and TLS 1.3 for <see cref="ServicePointManager"/>. If that
        /// assignment is rejected, TLS 1.2 alone is requested. Call before any download.
        /// </summary>
        public static void EnableCompatibleTls()
        {
            // Tls13 is tried in the same assignment as Tls12, so a rejection of the combined value
            // leaves the previous SecurityProtocol setting in place until the Tls12-only attempt.
            if (!TrySetProtocol(SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13))
            {
                // Fallback: just request TLS 1.2
                TrySetProtocol(SecurityProtocolType.Tls12);
            }
            // Turns off the Expect: 100-continue handshake for ServicePointManager; a failure to
            // set it is ignored so TLS setup still counts as done.
            try { ServicePointManager.Expect100Continue = false; } catch { /* ignore */ }
        }

        /// <summary>
        /// Returns false instead of throwing, so EnableCompatibleTls can try a narrower protocol
        /// set when the runtime refuses a value.
        /// </summary>
        private static bool TrySetProtocol(SecurityProtocolType protocol)
        {
            try { ServicePointManager.SecurityProtocol = protocol; return true; }
            catch { return false; }
        }

        /// <summary>
        /// Classifies an exception for retry: local file errors and transient WebException statuses
        /// are retriable, and for any other exception type the InnerException chain is searched.
        /// </summary>
        public static bool IsRetriableDownloadError(Exception ex)
        {
            // A null exception is never retriable.
            if (ex == null)
                return false;

            // Local file/permission errors are treated as retriable.
            if (ex is IOException || ex is UnauthorizedAccessException)
                return true;

            // A WebException decides the outcome by its Status alone; its InnerException is not
            // searched, so a ProtocolError such as HTTP 404 or 500 returns false here.
            var wex = ex as WebException;
            if (wex != null)
            {
                return wex.Status == WebExceptionStatus.Timeout
                       || wex.Status == WebExceptionStatus.ConnectFailure
                       || wex.Status == WebExceptionStatus.NameResolutionFailure
                       || wex.Status == WebExceptionStatus.ReceiveFailure
                       || wex.Status == WebExceptionStatus.SendFailure
                       || wex.Status == WebExceptionStatus.ConnectionClosed
                       || wex.Status == WebExceptionStatus.SecureChannelFailure;
            }

            // Unwraps wrappers such as AggregateException or custom exceptions one level per call
            // until a classified exception or the end of the chain is reached.
            if (ex.InnerException != null)
                return IsRetriableDownloadError(ex.InnerException);

            return false;
        }

        /// <summary>
        /// True for send/receive and TLS secure-channel failures of the native Schannel stack.
        /// Callers should then hand off to an IPv4-only retry or a different HTTPS stack.
        /// </summary>
        public static bool IsSchannelOrSendFailure(Exception? ex)
        {
            // Null input returns false, which also ends the recursion below.
            if (ex == null)
                return false;

            var wex = ex as WebException;
            if (wex != null)
            {
                // ReceiveFailure and ConnectionClosed are included alongside TLS failures, so a
                // connection dropped mid-response also triggers the IPv4 and alternate-stack
                // chain.
                if (wex.Status == WebExceptionStatus.SendFailure
                    || wex.Status == WebExceptionStatus.SecureChannelFailure
                    || wex.Status == WebExceptionStatus.ConnectionClosed
                    || wex.Status == WebExceptionStatus.ReceiveFailure)
                    return true;
            }

            // Message matching catches failures whose type or Status does not carry the
            // information, such as wrapped exceptions; the checks ignore case.
            var message = ex.Message ?? string.Empty;
            if (message.IndexOf("underlying connection was closed", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Could not create SSL/TLS secure channel", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("secure channel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Walks InnerException recursively, so a matching failure nested at any depth counts.
            return ex.InnerException != null && IsSchannelOrSendFailure(ex.InnerException);
        }

        /// <summary>
        /// True when the connection could not be established because DNS name resolution
        /// failed (<c>WebException</c> with <c>NameResolutionFailure</c>, <c>SocketException</c>
        /// with <c>HostNotFound</c>/<c>TryAgain</c>/<c>NoRecovery</c>, or a matching message).
        /// </summary>
        public static bool IsNameResolutionFailure(Exception? ex)
        {
            // Null input returns false and also ends the recursion below.
            if (ex == null)
                return false;

            var wex = ex as WebException;
            if (wex != null && wex.Status == WebExceptionStatus.NameResolutionFailure)
                return true;

            // TryAgain and NoRecovery are the socket codes for temporary and permanent DNS server
            // failures, treated the same as HostNotFound here.
            if (ex is SocketException sockEx)
            {
                if (sockEx.SocketErrorCode == SocketError.HostNotFound
                    || sockEx.SocketErrorCode == SocketError.TryAgain
                    || sockEx.SocketErrorCode == SocketError.NoRecovery)
                    return true;
            }

            // Message checks cover resolver text from both .NET ("could not be resolved", "no such
            // host is known") and curl ("could not resolve host").
            var message = ex.Message ?? string.Empty;
            if (message.IndexOf("could not be resolved", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("could not resolve host", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("no such host is known", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("NameResolutionFailure", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Recurses into InnerException so a DNS failure wrapped by another exception still
            // selects the DNS fallback path in the callers.
            return ex.InnerException != null && IsNameResolutionFailure(ex.InnerException);
        }

        /// <summary>
        /// Inspects the wrapped <see cref="WebException"/> for an HTTP 404.
        /// </summary>
        public static bool IsFileNotFoundError(Exception? ex)
        {
            // Null input returns false and ends the recursion.
            if (ex == null)
                return false;

            var wex = ex as WebException;
            if (wex != null)
            {
                // Only a WebException that carries an HTTP response can show a 404;
                // connection-level failures have no HttpWebResponse and fall through to the
                // InnerException check.
                var hw = wex.Response as HttpWebResponse;
                if (hw != null && hw.StatusCode == HttpStatusCode.NotFound)
                    return true;
            }

            // Searches nested exceptions so a 404 wrapped by another layer is still found.
            return ex.InnerException != null && IsFileNotFoundError(ex.InnerException);
        }

        /// <summary>
        /// Used before every native attempt and after every failed one to clear the temp file; a
        /// missing path is a no-op and delete errors are swallowed, so cleanup never replaces the
        /// exception being handled.
        /// </summary>
        public static void SafeDelete(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            try { File.Delete(path); }
            catch { /* Best-effort cleanup. */ }
        }

        /// <summary>
        /// Swaps a finished temp download into place; a missing temp file throws
        /// FileNotFoundException, so a download that wrote nothing cannot overwrite the
        /// destination.
        /// </summary>
        public static void CommitTempFile(string tempPath, string destinationPath)
        {
            if (!File.Exists(tempPath))
                throw new FileNotFoundException("Temporary download file was not created.", tempPath);

            // Creates the destination directory when the path has one, so a new file in a folder
            // that does not exist yet can still be committed.
            var dir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // File.Move throws when the target exists, so the old file is deleted first; between
            // these two calls no file exists at the destination.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);
            File.Move(tempPath, destinationPath);
        }

        /// <summary>
        /// Order of attempts: forced curl, optional preferred curl, native Schannel, then the DNS
        /// or Schannel fallback chains. An exception that matches neither filter, such as a 404 or
        /// a timeout, reaches the caller unchanged.
        /// </summary>
        public static async Task<string> DownloadStringAsync(
            string url,
            string userAgent = "Mozilla/5.0",
            int timeoutMs = DefaultStringTimeoutMs,
            CancellationToken cancellationToken = default,
            bool allowChromiumFallback = true)
        {
            // Called on every download so the protocol settings are in place even if no earlier
            // setup code ran.
            EnableCompatibleTls();
            if (LauncherLaunchArgs.UseOpenSslCurl)
            {
                OnFallbackUsed?.Invoke("OpenSSL curl forced by -UseOpenSslCurl");
                // With -UseOpenSslCurl the native stack is never tried, and a curl failure reaches
                // the caller.
                return await DownloadStringOpenSslCurlAsync(url, timeoutMs, cancellationToken).ConfigureAwait(false);
            }
            /* -PreferOpenSslCurl: try OpenSSL curl before the in-process Schannel client;
             * on failure fall through to the native path. */
            if (LauncherLaunchArgs.PreferOpenSslCurl)
            {
                // Any curl failure except cancellation falls through to the native path; a
                // cancellation propagates so a cancelled download does not start a second
                // transport.
                try
                {
                    OnFallbackUsed?.Invoke("Trying OpenSSL curl first (-PreferOpenSslCurl)");
                    return await DownloadStringOpenSslCurlAsync(url, timeoutMs, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception prefEx) when (!(prefEx is OperationCanceledException))
                {
                    OnFallbackUsed?.Invoke($"OpenSSL curl preferred attempt failed ({prefEx.Message}); falling back to Schannel");
                }
            }
            try
            {
                // Dual-stack native request with the normal host name; its failure decides which
                // fallback chain runs.
                return await DownloadStringNativeAsync(url, userAgent, timeoutMs, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsNameResolutionFailure(ex))
            {
                // The DNS filter comes first, so an exception matching both filters takes the DNS
                // path, which itself ends in the Schannel chain.
                return await DownloadStringAfterNameResolutionFailureAsync(url, userAgent, timeoutMs, cancellationToken, allowChromiumFallback, ex).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsSchannelOrSendFailure(ex))
            {
                // TLS, send, receive and closed-connection failures go through IPv4 retry,
                // Chromium and curl in that order.
                return await DownloadStringAfterSchannelFailureAsync(url, userAgent, timeoutMs, cancellationToken, allowChromiumFallback, ex).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Synchronous variant of <see cref="DownloadStringAsync"/> for use on the UI/STA thread.
        /// When running inside a WinForms STA thread, it pumps Application.DoEvents() while waiting
        /// so that the UI does not freeze during a download.
        /// </summary>
        public static string DownloadStringSync(
            string url,
            string userAgent = "Mozilla/5.0",
            int timeoutMs = DefaultStringTimeoutMs,
            bool allowChromiumFallback = true)
        {
            // The task is started before the loop; its awaits all use ConfigureAwait(false), so
            // its continuations run on pool threads rather than needing this thread.
            var task = DownloadStringAsync(url, userAgent, timeoutMs, CancellationToken.None, allowChromiumFallback);
            // Only a WinForms synchronization context gets the pumping loop; on other threads
            // GetResult simply blocks.
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext)
            {
                while (!task.IsCompleted)
                {
                    // Processes pending window messages so the form keeps repainting; the 5 ms
                    // sleep keeps the loop from spinning at full CPU.
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
            }
            // GetResult rethrows the original exception rather than an AggregateException, so
            // callers can use the Is* classifiers on it directly.
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Downloads a single file to a temp path, then replaces the destination
        /// only on successful completion. On failure the existing destination is not disturbed
        /// and the temp file is cleaned up.
        /// </summary>
        public static async Task<long> DownloadToFileAsync(
            string fileUrl,
            string destinationPath,
            string userAgent,
            Action<int> reportProgress,
            long expectedFileSize = 0,
            Action<long> reportBytesDownloaded = null,
            CancellationToken cancellationToken = default)
        {
            // Same transport order as DownloadStringAsync; the return value is the byte count
            // reported to reportBytesDownloaded.
            EnableCompatibleTls();
            if (LauncherLaunchArgs.UseOpenSslCurl)
            {
                OnFallbackUsed?.Invoke("OpenSSL curl forced by -UseOpenSslCurl");
                // Curl writes straight to destinationPath here, without the temp-file step used by
                // the native path.
                await DownloadFileOpenSslCurlAsync(fileUrl, destinationPath, reportProgress, cancellationToken).ConfigureAwait(false);
                // With a positive expected size that value is reported, otherwise the file length
                // on disk; for example expectedFileSize 0 and a 1,048,576-byte file report
                // 1,048,576.
                long forcedBytes = expectedFileSize > 0 ? expectedFileSize : new FileInfo(destinationPath).Length;
                reportBytesDownloaded?.Invoke(forcedBytes);
                return forcedBytes;
            }
            /* -PreferOpenSslCurl: see comment on DownloadStringAsync above. */
            if (LauncherLaunchArgs.PreferOpenSslCurl)
            {
                // A cancelled curl attempt propagates; any other failure continues with the native
                // Schannel download below.
                try
                {
                    OnFallbackUsed?.Invoke("Trying OpenSSL curl first (-PreferOpenSslCurl)");
                    await DownloadFileOpenSslCurlAsync(fileUrl, destinationPath, reportProgress, cancellationToken).ConfigureAwait(false);
                    // Same size rule as the forced curl branch: the caller's expected size wins
                    // when it is positive.
                    long preferredBytes = expectedFileSize > 0 ? expectedFileSize : new FileInfo(destinationPath).Length;
                    reportBytesDownloaded?.Invoke(preferredBytes);
                    return preferredBytes;
                }
                catch (Exception prefEx) when (!(prefEx is OperationCanceledException))
                {
                    OnFallbackUsed?.Invoke($"OpenSSL curl preferred attempt failed ({prefEx.Message}); falling back to Schannel");
                }
            }
            // The temp file sits next to the destination, so the destination is untouched until
            // CommitTempFile runs.
            string tempPath = destinationPath + TempDownloadExtension;
            // Removes leftovers from an earlier interrupted attempt before FileMode.Create reopens
            // the file.
            SafeDelete(tempPath);
            try
            {
                long bytes = await DownloadToTempAsync(
                    fileUrl,
                    tempPath,
                    userAgent,
                    reportProgress,
                    expectedFileSize,
                    reportBytesDownloaded,
                    cancellationToken).ConfigureAwait(false);

                // Commit happens only after the stream has been fully read and flushed; the 100%
                // progress report follows it because DownloadToTempCoreAsync caps progress at 99.
                CommitTempFile(tempPath, destinationPath);
                reportBytesDownloaded?.Invoke(bytes);
                reportProgress?.Invoke(100);
                return bytes;
            }
            catch (Exception ex) when (IsNameResolutionFailure(ex))
            {
                // The partial temp file is removed before the fallback, which recreates the same
                // temp path from scratch.
                SafeDelete(tempPath);
                return await DownloadFileAfterNameResolutionFailureAsync(fileUrl, destinationPath, userAgent, reportProgress, expectedFileSize, reportBytesDownloaded, cancellationToken, ex).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsSchannelOrSendFailure(ex))
            {
                // Same cleanup as the DNS branch before the Schannel fallback chain starts its own
                // temp download.
                SafeDelete(tempPath);
                return await DownloadFileAfterSchannelFailureAsync(fileUrl, destinationPath, userAgent, reportProgress, expectedFileSize, reportBytesDownloaded, cancellationToken, ex).ConfigureAwait(false);
            }
        }

        // ------------------------------------------------------------------
        //  Fallback wrappers (DNS / IP+Host / Schannel IPv4 / Chromium / OpenSSL)
        // ------------------------------------------------------------------

        private static async Task<string> DownloadStringAfterNameResolutionFailureAsync(
            string url,
            string userAgent,
            int timeoutMs,
            CancellationToken cancellationToken,
            bool allowChromiumFallback,
            Exception originalEx)
        {
            // Tries the IPv4 literal plus Host header path; TryBuildIpv4RequestUrl uses the system
            // resolver first and DnsOverHttpsResolver when that yields no IPv4 address.
            try
            {
                OnFallbackUsed?.Invoke($"System DNS failed ({originalEx.Message}); retrying via DoH-resolved IP+Host");
                // Success returns directly and skips the Schannel chain entirely.
                return await DownloadStringNativeIpv4Async(url, userAgent, timeoutMs, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ipEx)
            {
                // Any failure of the IPv4 retry is only reported, not thrown, so the full Schannel
                // chain still runs.
                OnFallbackUsed?.Invoke($"DoH IP+Host retry failed ({ipEx.Message})");
            }
            // Passes the first DNS exception, not the retry's, so the Chromium and curl messages
            // show the original cause; the Schannel chain begins with its own IPv4 attempt.
            return await DownloadStringAfterSchannelFailureAsync(url, userAgent, timeoutMs, cancellationToken, allowChromiumFallback, originalEx).ConfigureAwait(false);
        }

        /// <summary>
        /// File counterpart of the string DNS fallback: an IPv4 temp download, then the Schannel
        /// file chain on any failure.
        /// </summary>
        private static async Task<long> DownloadFileAfterNameResolutionFailureAsync(
            string fileUrl,
            string destinationPath,
            string userAgent,
            Action<int> reportProgress,
            long expectedFileSize,
            Action<long> reportBytesDownloaded,
            CancellationToken cancellationToken,
            Exception originalEx)
        {
            // Recomputes the same temp path as DownloadToFileAsync and clears it so this attempt
            // starts from an empty file.
            string tempPath = destinationPath + TempDownloadExtension;
            SafeDelete(tempPath);
            try
            {
                OnFallbackUsed?.Invoke($"System DNS failed ({originalEx.Message}); retrying file download via DoH-resolved IP+Host");
                // The IPv4 variant throws SocketException when no IPv4 address can be found, which
                // the catch below handles like any other failure.
                long bytes = await DownloadToTempIpv4Async(
                    fileUrl,
                    tempPath,
                    userAgent,
                    reportProgress,
                    expectedFileSize,
                    reportBytesDownloaded,
                    cancellationToken).ConfigureAwait(false);
                // Commit, final byte report and 100% progress mirror the native path in
                // DownloadToFileAsync.
                CommitTempFile(tempPath, destinationPath);
                reportBytesDownloaded?.Invoke(bytes);
                reportProgress?.Invoke(100);
                return bytes;
            }
            catch (Exception ipEx)
            {
                // Every failure deletes the partial temp file before the Schannel chain reuses
                // that path.
                SafeDelete(tempPath);
                OnFallbackUsed?.Invoke($"DoH IP+Host file retry failed ({ipEx.Message})");
            }
            // The original DNS exception is handed on so later diagnostics describe the first
            // failure.
            return await DownloadFileAfterSchannelFailureAsync(fileUrl, destinationPath, userAgent, reportProgress, expectedFileSize, reportBytesDownloaded, cancellationToken, originalEx).ConfigureAwait(false);
        }

        /// <summary>
        /// When native Schannel-based <see cref="HttpWebRequest"/> fails with a secure-channel /
        /// "connection closed" error, try:
        ///  1. Native Schannel with IPv4 literal + Host header.
        ///  2. <see cref="WebView2HttpFallback"/> (embedded Chromium) — only when allowed.
        ///  3. <see cref="OpenSslCurlDownloadHelper"/> — a bundled curl using OpenSSL.
        /// </summary>
        private static async Task<string> DownloadStringAfterSchannelFailureAsync(
            string url,
            string userAgent,
            int timeoutMs,
            CancellationToken cancellationToken,
            bool allowChromiumFallback,
            Exception originalEx)
        {
            // Step 1: IPv4 literal with the original host in the Host header, through the same
            // native request code.
            try
            {
                OnFallbackUsed?.Invoke($"Native HTTPS failed ({originalEx.Message}); retrying via IPv4-only Schannel");
                return await DownloadStringNativeIpv4Async(url, userAgent, timeoutMs, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ipEx) when (IsSchannelOrSendFailure(ipEx) || ipEx is SocketException)
            {
                OnFallbackUsed?.Invoke($"IPv4 Schannel retry failed ({ipEx.Message})");
            }

            // Callers can pass allowChromiumFallback false to skip the WebView2 step and go
            // straight to curl.
            if (allowChromiumFallback)
            {
                try
                {
                    if (!WebView2HttpFallback.IsReady)
                    {
                        // Waits at most timeoutMs or 15 s, whichever is less, for the helper to
                        // become ready; for example timeoutMs 30000 waits up to 15000 ms.
                        await WebView2HttpFallback.WaitUntilReadyAsync(Math.Min(timeoutMs, 15000)).ConfigureAwait(false);
                    }
                    // Checked again because the wait can end without the helper becoming ready; in
                    // that case control falls through to curl without an exception.
                    if (WebView2HttpFallback.IsReady)
                    {
                        OnFallbackUsed?.Invoke($"Native HTTPS failed for string download ({originalEx.Message}); retrying via WebView2 Chromium");
                        return await WebView2HttpFallback.DownloadStringAsync(url, timeoutMs).ConfigureAwait(false);
                    }
                }
                catch (Exception wvEx)
                {
                    // Any WebView2 error is reported and swallowed so curl always gets a turn.
                    OnFallbackUsed?.Invoke($"WebView2 Chromium string download failed ({wvEx.Message})");
                }
            }
            OnFallbackUsed?.Invoke($"Native HTTPS failed for string download ({originalEx.Message}); retrying via bundled OpenSSL curl");
            // Last step; a curl failure here (after its own IPv4-only retry) reaches the caller.
            return await DownloadStringOpenSslCurlAsync(url, timeoutMs, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>See <see cref="DownloadStringAfterSchannelFailureAsync"/> for the rationale;
        /// this variant handles file (PK2 / patch) downloads and streams through temp storage.</summary>
        private static async Task<long> DownloadFileAfterSchannelFailureAsync(
            string fileUrl,
            string destinationPath,
            string userAgent,
            Action<int> reportProgress,
            long expectedFileSize,
            Action<long> reportBytesDownloaded,
            CancellationToken cancellationToken,
            Exception originalEx)
        {
            // Same temp path as the native attempt; cleared so a partial file from the failed
            // first attempt is not appended to.
            string tempPath = destinationPath + TempDownloadExtension;
            SafeDelete(tempPath);

            try
            {
                // Step 1 for files: IPv4 literal plus Host header, streamed to the temp file.
                OnFallbackUsed?.Invoke($"Native file HTTPS failed ({originalEx.Message}); retrying via IPv4-only Schannel");
                long bytes = await DownloadToTempIpv4Async(
                    fileUrl,
                    tempPath,
                    userAgent,
                    reportProgress,
                    expectedFileSize,
                    reportBytesDownloaded,
                    cancellationToken).ConfigureAwait(false);
                CommitTempFile(tempPath, destinationPath);
                reportBytesDownloaded?.Invoke(bytes);
                reportProgress?.Invoke(100);
                return bytes;
            }
            catch (Exception ipEx) when (IsSchannelOrSendFailure(ipEx) || ipEx is SocketException)
            {
                // The partial IPv4 download is removed before WebView2 or curl write to the
                // destination.
                SafeDelete(tempPath);
                OnFallbackUsed?.Invoke($"IPv4 Schannel file retry failed ({ipEx.Message})");
            }

            // Unlike the string variant there is no allowChromiumFallback parameter, so the
            // WebView2 step is attempted for every file download that reaches here.
            try
            {
                if (!WebView2HttpFallback.IsReady)
                {
                    // Waits up to 15 s for the helper to become ready, independent of any caller
                    // timeout.
                    await WebView2HttpFallback.WaitUntilReadyAsync(15000).ConfigureAwait(false);
                }
                if (WebView2HttpFallback.IsReady)
                {
                    OnFallbackUsed?.Invoke($"Native HTTPS failed for file download ({originalEx.Message}); retrying via WebView2 Chromium");
                    // WebView2 receives the destination path and a 600000 ms (10 minute) timeout,
                    // and its returned byte count is reported as is.
                    long wvBytes = await WebView2HttpFallback.DownloadFileAsync(
                        fileUrl, destinationPath, reportProgress, 600000).ConfigureAwait(false);
                    reportBytesDownloaded?.Invoke(wvBytes);
                    return wvBytes;
                }
            }
            catch (Exception wvEx)
            {
                // Any WebView2 error is reported and swallowed so the curl step below always runs.
                OnFallbackUsed?.Invoke($"WebView2 Chromium file download failed ({wvEx.Message})");
            }
            OnFallbackUsed?.Invoke($"Native HTTPS failed for file download ({originalEx.Message}); retrying via bundled OpenSSL curl");
            await DownloadFileOpenSslCurlAsync(fileUrl, destinationPath, reportProgress, cancellationToken).ConfigureAwait(false);
            // Size reported follows the curl rule: the caller's expected size when positive,
            // otherwise the length of the file curl wrote.
            long openSslBytes = expectedFileSize > 0 ? expectedFileSize : new FileInfo(destinationPath).Length;
            reportBytesDownloaded?.Invoke(openSslBytes);
            return openSslBytes;
        }

        /// <summary>
        /// Tries curl with the flag false first; on any failure repeats the call with true, the
        /// flag that the diagnostic message below labels IPv4-only.
        /// </summary>
        private static async Task<string> DownloadStringOpenSslCurlAsync(string url, int timeoutMs, CancellationToken cancellationToken)
        {
            try
            {
                // A first-attempt exception of any type, including cancellation, leads to the
                // second call.
                return await OpenSslCurlDownloadHelper.DownloadStringAsync(url, timeoutMs, false, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception dualStackEx)
            {
                OnFallbackUsed?.Invoke($"OpenSSL curl string download failed ({dualStackEx.Message}); retrying IPv4-only");
                // The second call's exception is not caught, so it becomes the exception seen by
                // the caller.
                return await OpenSslCurlDownloadHelper.DownloadStringAsync(url, timeoutMs, true, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// File counterpart of DownloadStringOpenSslCurlAsync: flag false first, then true after
        /// any failure.
        /// </summary>
        private static async Task DownloadFileOpenSslCurlAsync(string fileUrl, string destinationPath, Action<int>? reportProgress, CancellationToken cancellationToken)
        {
            try
            {
                await OpenSslCurlDownloadHelper.DownloadToFileAsync(fileUrl, destinationPath, false, reportProgress, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception dualStackEx)
            {
                OnFallbackUsed?.Invoke($"OpenSSL curl file download failed ({dualStackEx.Message}); retrying IPv4-only");
                // A failure of this second attempt propagates to the caller.
                await OpenSslCurlDownloadHelper.DownloadToFileAsync(fileUrl, destinationPath, true, reportProgress, cancellationToken).ConfigureAwait(false);
            }
        }

        // ------------------------------------------------------------------
        //  Native Schannel download primitives
        // ------------------------------------------------------------------

        private static async Task<string> DownloadStringNativeAsync(string url, string userAgent, int timeoutMs, CancellationToken cancellationToken)
        {
            // Null host override: the request goes to the URL's own host with the default Host
            // header.
            return await DownloadStringNativeCoreAsync(url, null, userAgent, timeoutMs, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves the host to an IPv4 address, requests that literal, and sends the original name
        /// as the Host header.
        /// </summary>
        private static async Task<string> DownloadStringNativeIpv4Async(string url, string userAgent, int timeoutMs, CancellationToken cancellationToken)
        {
            // A missing IPv4 address is thrown as a SocketException, so the Schannel fallback's
            // catch filter lets the chain continue to Chromium and curl.
            if (!TryBuildIpv4RequestUrl(url, out string? ipv4Url, out string? originalHost))
                throw new SocketException((int)SocketError.AddressFamilyNotSupported); // No IPv4 path available for this host.
            // ipv4Url is non-null here because TryBuildIpv4RequestUrl returned true.
            return await DownloadStringNativeCoreAsync(ipv4Url!, originalHost, userAgent, timeoutMs, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared GET for both string paths: same timeout for the header wait and for each read,
        /// redirects followed, and the whole body decoded as UTF-8.
        /// </summary>
        private static async Task<string> DownloadStringNativeCoreAsync(string url, string? hostHeaderOverride, string userAgent, int timeoutMs, CancellationToken cancellationToken)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // A null user agent falls back to "Mozilla/5.0".
            request.UserAgent = userAgent ?? "Mozilla/5.0";
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.AllowAutoRedirect = true;
            // Setting Host lets the server see the real host name while the connection goes to the
            // IP literal.
            if (!string.IsNullOrEmpty(hostHeaderOverride))
                request.Host = hostHeaderOverride;

            // The response and its stream are disposed even when decoding throws, releasing the
            // connection.
            using (WebResponse response = await GetResponseAsync(request, cancellationToken).ConfigureAwait(false))
            using (Stream responseStream = response.GetResponseStream())
            {
                // A null stream is turned into an IOException, which IsRetriableDownloadError
                // counts as retriable.
                if (responseStream == null)
                    throw new IOException("Empty response when downloading " + url);

                // The body is decoded as UTF-8 regardless of any charset the server sends in
                // Content-Type.
                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// GetResponseAsync applies neither request.Timeout nor a cancellation token, so the wait
        /// for the response headers is bounded here, and the request is aborted when it ends.
        /// </summary>
        private static async Task<WebResponse> GetResponseAsync(HttpWebRequest request, CancellationToken cancellationToken)
        {
            // The linked source lets this method stop its own Task.Delay while still reacting to
            // the caller's token.
            using (var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                Task<WebResponse> responseTask = request.GetResponseAsync();
                // Races the response against a delay of request.Timeout ms; a cancelled caller
                // token makes the delay task finish early in the cancelled state, so it wins the
                // race.
                Task finished = await Task.WhenAny(responseTask, Task.Delay(request.Timeout, waitCts.Token)).ConfigureAwait(false);
                // Cancels the delay once either task finishes so a long timer does not keep
                // running after a response arrives.
                waitCts.Cancel();
                if (finished != responseTask)
                {
                    // Abort makes the pending request finish, so the connection is not left
                    // waiting after this method gives up.
                    request.Abort();
                    // Caller cancellation surfaces as OperationCanceledException; otherwise the
                    // elapsed delay is reported as a WebException with Status Timeout, which
                    // IsRetriableDownloadError accepts.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new WebException("The operation has timed out", WebExceptionStatus.Timeout);
                }
                // Awaiting the finished task returns the response or rethrows its WebException,
                // such as a 404 or a TLS failure.
                return await responseTask.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Replaces the host in an HTTP(S) URL with its first IPv4 address and returns the original
        /// host so callers can set the Host header. Returns false when the URL cannot be parsed
        /// or no IPv4 address can be found.
        /// </summary>
        public static bool TryBuildIpv4RequestUrl(string url, out string? ipv4Url, out string? originalHost)
        {
            ipv4Url = null;
            originalHost = null;
            // Only absolute http and https URLs are rewritten; anything else returns false and the
            // IPv4 callers throw SocketException.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return false;
            }
            // A URL that already uses an IPv4 literal is returned unchanged, and that literal
            // becomes the Host value.
            if (IPAddress.TryParse(uri.Host, out IPAddress? literalIp)
                && literalIp.AddressFamily == AddressFamily.InterNetwork)
            {
                ipv4Url = url;
                originalHost = uri.Host;
                return true;
            }

            IPAddress[]? addresses;
            // A resolver error is treated like an empty result so the DNS-over-HTTPS lookup below
            // still runs.
            try { addresses = Dns.GetHostAddresses(uri.Host); }
            catch { addresses = null; }
            IPAddress? ipv4Pick = addresses?.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

            // When the OS resolver yields no IPv4 address, fall back to a DNS-over-HTTPS lookup.
            if (ipv4Pick == null && DnsOverHttpsResolver.TryResolveIpv4(uri.Host, out IPAddress? dohIp))
            {
                ipv4Pick = dohIp;
            }

            if (ipv4Pick == null)
                return false;

            var builder = new UriBuilder(uri) { Host = ipv4Pick.ToString() };
            ipv4Url = builder.Uri.ToString();
            originalHost = uri.Host;
            return true;
        }

        private static async Task<long> DownloadToTempAsync(
            string fileUrl,
            string tempPath,
            string userAgent,
            Action<int> reportProgress,
            long expectedFileSize,
            Action<long> reportBytesDownloaded,
            CancellationToken cancellationToken)
        {
            // Null host override: connects to the URL's own host with the default Host header.
            return await DownloadToTempCoreAsync(fileUrl, null, tempPath, userAgent, reportProgress, expectedFileSize, reportBytesDownloaded, cancellationToken).ConfigureAwait(false);
        }

        private static async Task<long> DownloadToTempIpv4Async(
            string fileUrl,
            string tempPath,
            string userAgent,
            Action<int> reportProgress,
            long expectedFileSize,
            Action<long> reportBytesDownloaded,
            CancellationToken cancellationToken)
        {
            // Throws SocketException when no IPv4 address is found, which the Schannel file
            // fallback filter accepts so the chain continues.
            if (!TryBuildIpv4RequestUrl(fileUrl, out string? ipv4Url, out string? originalHost))
                throw new SocketException((int)SocketError.AddressFamilyNotSupported);
            // ipv4Url is non-null here because TryBuildIpv4RequestUrl returned true.
            return await DownloadToTempCoreAsync(ipv4Url!, originalHost, tempPath, userAgent, reportProgress, expectedFileSize, reportBytesDownloaded, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Streams the response body into tempPath in 80 KB chunks, reporting bytes and percentage
        /// at most every 100 ms, and returns the number of bytes written.
        /// </summary>
        private static async Task<long> DownloadToTempCoreAsync(
            string fileUrl,
            string? hostHeaderOverride,
            string tempPath,
            string userAgent,
            Action<int> reportProgress,
            long expectedFileSize,
            Action<long> reportBytesDownloaded,
            CancellationToken cancellationToken)
        {
            // A null user agent falls back to "Launcher/1.0" here, unlike the string path's
            // "Mozilla/5.0".
            var request = (HttpWebRequest)WebRequest.Create(fileUrl);
            request.Method = "GET";
            request.UserAgent = userAgent ?? "Launcher/1.0";
            // The wait for the response headers is bounded like a single read. Stalls while
            // reading the body are bounded by ReadWriteTimeout, which applies per read rather than
            // to the whole transfer.
            request.Timeout = ReadWriteTimeoutMs;
            // 5 minutes per read; a transfer that keeps receiving data can run longer than that
            // overall.
            request.ReadWriteTimeout = ReadWriteTimeoutMs;
            request.AllowAutoRedirect = true;
            if (!string.IsNullOrEmpty(hostHeaderOverride))
                request.Host = hostHeaderOverride;

            // Disposing the response and its stream releases the connection even when writing to
            // disk fails.
            using (WebResponse response = await GetResponseAsync(request, cancellationToken).ConfigureAwait(false))
            using (Stream responseStream = response.GetResponseStream())
            {
                if (responseStream == null)
                    throw new IOException("Empty response when downloading " + fileUrl);

                // ContentLength is -1 when the server sends no length, so a positive
                // expectedFileSize becomes the total used for percentages.
                long totalBytes = response.ContentLength;
                if (totalBytes <= 0 && expectedFileSize > 0)
                    totalBytes = expectedFileSize;

                // Creates the temp file's directory so the FileStream open cannot fail on a
                // missing folder.
                string tempDir = Path.GetDirectoryName(tempPath);
                if (!string.IsNullOrEmpty(tempDir))
                    Directory.CreateDirectory(tempDir);

                // FileMode.Create truncates any existing temp file, FileShare.None blocks other
                // writers while downloading, and the last argument enables asynchronous file I/O.
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    byte[] buffer = new byte[81920];
                    long downloaded = 0;
                    int read;
                    // MinValue makes the first chunk always pass the 100 ms check, so progress
                    // appears as soon as data arrives.
                    var lastProgressReport = DateTime.MinValue;

                    // The loop ends when ReadAsync returns 0, which marks the end of the response
                    // body.
                    while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        // Checked after each read so cancellation stops the loop before the chunk
                        // is written, even if the read itself completed.
                        cancellationToken.ThrowIfCancellationRequested();
                        await fileStream.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        downloaded += read;

                        // Throttles callbacks to roughly ten per second; chunks in between still
                        // count toward downloaded.
                        if (DateTime.UtcNow - lastProgressReport > TimeSpan.FromMilliseconds(100))
                        {
                            reportBytesDownloaded?.Invoke(downloaded);
                            // No percentage is reported when the total is unknown; only the byte
                            // count callback runs.
                            if (reportProgress != null && totalBytes > 0)
                            {
                                // Capped at 99 so 100 appears only after commit; for example
                                // 52,428,800 of 104,857,600 bytes gives 50, and a body larger than
                                // expectedFileSize stays at 99.
                                int percent = (int)Math.Min(99, (downloaded * 100) / totalBytes);
                                reportProgress(percent);
                            }

                            lastProgressReport = DateTime.UtcNow;
                        }
                    }

                    // Flushes buffered data to the temp file before the byte count is returned and
                    // the caller commits the file.
                    await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                    return downloaded;
                }
            }
        }
    }
}
