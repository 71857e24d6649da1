using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Downloads through the bundled OpenSSL build of curl, run as a process, for networks where
    /// the native Schannel client cannot complete the TLS handshake. Redirects are followed, and an
    /// HTTP error or a non-zero exit is thrown with curl's own message.
    /// </summary>
    public static class OpenSslCurlDownloadHelper
    {
        private static readonly Regex ProgressPattern = new Regex(@"(\d{1,3})(?:[.,]\d+)?%", RegexOptions.Compiled);

        public static Action<string> OnLog;

        public static bool IsAvailable => CurlBootstrap.CurlPath != null;

        /// <summary>
        /// Returns the body, decoded as UTF-8. The process is ended after timeoutMs.
        /// </summary>
        public static async Task<string> DownloadStringAsync(string url, int timeoutMs, bool ipv4Only, CancellationToken cancellationToken)
        {
            OnLog?.Invoke($"OpenSSL curl string download{(ipv4Only ? " (IPv4-only)" : "")}: {url}");
            string arguments = BuildArguments(url, ipv4Only) + " -sS --max-time " + Math.Max(1, timeoutMs / 1000);
            using (var body = new MemoryStream())
            {
                await RunCurlAsync(arguments, body, null, timeoutMs, cancellationToken).ConfigureAwait(false);
                return Encoding.UTF8.GetString(body.ToArray());
            }
        }

        /// <summary>
        /// curl writes to a temp file beside the destination, which replaces the destination only
        /// when curl succeeded. Progress comes from curl's own progress bar.
        /// </summary>
        public static async Task DownloadToFileAsync(
            string url,
            string destinationPath,
            bool ipv4Only,
            Action<int> reportProgress,
            CancellationToken cancellationToken = default)
        {
            OnLog?.Invoke($"OpenSSL curl file download{(ipv4Only ? " (IPv4-only)" : "")}: {url} -> {destinationPath}");
            string tempPath = destinationPath + FileDownloadHelper.TempDownloadExtension;
            FileDownloadHelper.SafeDelete(tempPath);
            try
            {
                string arguments = BuildArguments(url, ipv4Only) + " -# --create-dirs -o " + Quote(tempPath);
                await RunCurlAsync(arguments, null, reportProgress, Timeout.Infinite, cancellationToken).ConfigureAwait(false);
                FileDownloadHelper.CommitTempFile(tempPath, destinationPath);
            }
            finally
            {
                FileDownloadHelper.SafeDelete(tempPath);
            }

            reportProgress?.Invoke(100);
            OnLog?.Invoke($"OpenSSL curl download completed ({new FileInfo(destinationPath).Length} bytes)");
        }

        private static string BuildArguments(string url, bool ipv4Only)
        {
            return (ipv4Only ? "-4 " : "") + "-L --fail " + Quote(url);
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Ends the process on cancellation or timeout. stdout is copied to body when given;
        /// stderr is read for progress and for curl's error message.
        /// </summary>
        private static async Task RunCurlAsync(string arguments, Stream body, Action<int> reportProgress, int timeoutMs, CancellationToken cancellationToken)
        {
            string curlPath = CurlBootstrap.CurlPath ?? throw new FileNotFoundException("Bundled OpenSSL curl.exe not found.");
            var startInfo = new ProcessStartInfo(curlPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = body != null,
                RedirectStandardError = true,
            };

            using (var process = Process.Start(startInfo))
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutCts.CancelAfter(timeoutMs);
                using (timeoutCts.Token.Register(() => { try { process.Kill(); } catch { /* already exited */ } }))
                {
                    Task copyBody = body != null ? process.StandardOutput.BaseStream.CopyToAsync(body) : Task.FromResult(0);
                    string errorText = await ReadStandardErrorAsync(process.StandardError, reportProgress).ConfigureAwait(false);
                    await copyBody.ConfigureAwait(false);
                    process.WaitForExit();

                    cancellationToken.ThrowIfCancellationRequested();
                    if (timeoutCts.IsCancellationRequested)
                        throw new TimeoutException($"OpenSSL curl timed out after {timeoutMs} ms.");
                    if (process.ExitCode != 0)
                        throw new IOException($"OpenSSL curl failed (exit code {process.ExitCode}): {errorText}");
                }
            }
        }

        /// <summary>
        /// curl redraws its progress bar with carriage returns, so both \r and \n end a line. A
        /// line with a percentage is progress; any other line is kept as the error text.
        /// </summary>
        private static async Task<string> ReadStandardErrorAsync(StreamReader reader, Action<int> reportProgress)
        {
            var errorText = new StringBuilder();
            var line = new StringBuilder();
            var buffer = new char[256];
            int read;
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] != '\r' && buffer[i] != '\n')
                    {
                        line.Append(buffer[i]);
                        continue;
                    }

                    HandleLine(line.ToString(), errorText, reportProgress);
                    line.Clear();
                }
            }

            HandleLine(line.ToString(), errorText, reportProgress);
            return errorText.ToString().Trim();
        }

        private static void HandleLine(string line, StringBuilder errorText, Action<int> reportProgress)
        {
            Match progress = ProgressPattern.Match(line);
            if (progress.Success)
            {
                // 100 is reported only after the file has been committed.
                reportProgress?.Invoke(Math.Min(99, int.Parse(progress.Groups[1].Value)));
            }
            else if (!string.IsNullOrWhiteSpace(line))
            {
                errorText.Append(line.Trim()).Append(' ');
            }
        }
    }
}
