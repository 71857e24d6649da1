/*
 * Replaces the installed launcher with a downloaded or supplied update zip and then restarts it.
 * When the form is shown, paths come from command-line arguments or defaults, and the running
 * launcher is waited for, then killed after a timeout. The zip is then obtained through a chain of
 * methods (native HTTPS, native HTTPS to an IPv4 literal, bundled curl, WebView2) that stops at
 * the first valid archive. Entries are extracted with a check against paths leaving the target
 * folder, then the launcher starts and the application exits. Failures are logged, shown in a
 * message box and leave the form open.
 */
using NORBEZA.Reborn.Managers;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Updater
{
    public partial class Updater : Form
    {
        /// <summary>
        /// The launcher gets 45 seconds to close by itself before its processes are killed.
        /// </summary>
        private const int LauncherExitWaitMs = 45000;
        private readonly string logFilePath;

        /// <summary>
        /// Routes the download helpers' log output into this form's log. The log path is set first,
        /// so all of them append to updater.log beside the executable.
        /// </summary>
        public Updater()
        {
            InitializeComponent();
            logFilePath = Path.Combine(Application.StartupPath, "updater.log");
            OpenSslCurlDownloadHelper.OnLog = WriteLog;
            CurlBootstrap.OnLog = WriteLog;
            DnsOverHttpsResolver.OnLog = WriteLog;
        }

        /// <summary>
        /// Appends one line with a local-time timestamp. Nothing is caught here, so a file-access
        /// error reaches the caller.
        /// </summary>
        private void WriteLog(String message)
        {
            String line = String.Format("{0:yyyy-MM-dd HH:mm:ss} - {1}", DateTime.Now, message);
            File.AppendAllText(logFilePath, line + Environment.NewLine);
        }

        /// <summary>
        /// Starts the whole update once the form is visible. Being async void, it hands control
        /// back to the message loop at each await and keeps its work on the UI thread.
        /// </summary>
        private async void Updater_Shown(object sender, EventArgs e)
        {
            EnableCompatibleTls();
            WriteLog("Updater started.");
            WriteLog("OpenSSL curl mode: " + LauncherLaunchArgs.ModeLabel);
            statuslabel.Text = "Initializing update process...";
            progressBar1.Value = 0;
            // The await returns control to the message loop for 300 ms, so the initial status can
            // be painted.
            await Task.Delay(300).ConfigureAwait(true);

            string extractionPath = Application.StartupPath;
            string launcherPath = Path.Combine(extractionPath, "JALVELIOLauncher.exe");
            string localZipPath = null;

            // Index 0 is the program itself. Index 1 is an optional zip, used only if it exists
            // and ends in .zip. Index 2 is an extraction folder and index 3 a launcher path, each
            // used only if it exists. Surrounding quotes are trimmed from every value.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length >= 2)
            {
                String candidate = args[1].Trim('"');
                if (File.Exists(candidate) && candidate.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    localZipPath = candidate;
                }
            }
            if (args.Length >= 3)
            {
                String extractCandidate = args[2].Trim('"');
                if (Directory.Exists(extractCandidate))
                    extractionPath = extractCandidate;
            }
            if (args.Length >= 4)
            {
                String launcherCandidate = args[3].Trim('"');
                if (File.Exists(launcherCandidate))
                    launcherPath = launcherCandidate;
            }

            string updateUrl = DownloadConfigManager.GetUpdaterUpdateUrl();
            // Without a supplied zip, the download goes to one fixed file in the temp folder,
            // replaced on each run.
            string downloadZipPath = localZipPath ?? Path.Combine(Path.GetTempPath(), "TorreLio_Launcher_Update.zip");

            WriteLog("Starting update process...");
            WriteLog("Download URL: " + updateUrl);
            WriteLog("Zip path: " + downloadZipPath);
            WriteLog("Extract to: " + extractionPath);
            WriteLog("Launcher: " + launcherPath);

            statuslabel.Text = "Waiting for launcher to close...";
            // Extraction overwrites files in the target folder, so the update proceeds only after
            // this wait returns.
            await WaitForLauncherToExitAsync(launcherPath).ConfigureAwait(true);
            WriteLog("Launcher process closed.");

            // A non-null localZipPath lets PerformUpdateAsync reuse the supplied archive instead
            // of downloading.
            await PerformUpdateAsync(updateUrl, downloadZipPath, localZipPath != null, extractionPath, launcherPath).ConfigureAwait(true);
        }

        /// <summary>
        /// Uses the same TLS fallback as at startup: 1.2 and 1.3 together, else 1.2 alone. Turning
        /// off Expect100Continue makes requests send without first waiting for a 100-Continue
        /// reply.
        /// </summary>
        private static void EnableCompatibleTls()
        {
            if (!TrySetProtocol(SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13))
            {
                TrySetProtocol(SecurityProtocolType.Tls12);
            }
            try
            {
                ServicePointManager.Expect100Continue = false;
            }
            catch
            {
            }
        }

        private static bool TrySetProtocol(SecurityProtocolType protocol)
        {
            try
            {
                ServicePointManager.SecurityProtocol = protocol;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Processes are matched by name only, so any process named like the launcher file without
        /// its extension counts. The list is polled every 400 ms until it is empty or the deadline
        /// passes. Remaining processes are then killed, each given up to 5 seconds to exit,
        /// followed by a 500 ms pause. An empty name skips the wait.
        /// </summary>
        private static async Task WaitForLauncherToExitAsync(string launcherPath)
        {
            string processName = Path.GetFileNameWithoutExtension(launcherPath);
            if (String.IsNullOrWhiteSpace(processName))
            {
                return;
            }

            int deadline = Environment.TickCount + LauncherExitWaitMs;
            while (Environment.TickCount < deadline)
            {
                Process[] processes = Process.GetProcessesByName(processName);
                if (processes.Length == 0)
                {
                    return;
                }

                foreach (Process process in processes)
                {
                    // Only the handles are released here; the processes keep running and are
                    // looked up again on the next pass.
                    process.Dispose();
                }

                await Task.Delay(400).ConfigureAwait(true);
            }

            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    // A failed kill is swallowed so the remaining processes are still tried.
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }

            await Task.Delay(500).ConfigureAwait(true);
        }

        /// <summary>
        /// Downloads the zip unless a supplied one already validates, then checks it again whatever
        /// its source, so extraction never starts on a rejected file. After extraction the launcher
        /// must exist, and it is started with the extraction folder as working directory. A missing
        /// launcher, a start failure or any exception returns with the form still open; exceptions
        /// are logged with their inner message.
        /// </summary>
        private async Task PerformUpdateAsync(
            string updateFileUrl,
            string zipPath,
            bool zipAlreadyProvided,
            string extractionPath,
            string launcherPath)
        {
            try
            {
                if (!zipAlreadyProvided || !IsValidZip(zipPath))
                {
                    WriteLog("Downloading update file...");
                    statuslabel.Text = "Downloading update...";
                    progressBar1.Value = 0;
                    await DownloadUpdateZipAsync(updateFileUrl, zipPath).ConfigureAwait(true);
                }
                else
                {
                    WriteLog("Using pre-downloaded zip: " + zipPath);
                }

                if (!IsValidZip(zipPath))
                {
                    throw new IOException("Update zip is missing or invalid after download.");
                }

                WriteLog("Extracting update file...");
                statuslabel.Text = "Extracting update...";
                await ExtractZipAsync(zipPath, extractionPath).ConfigureAwait(true);
                WriteLog("Extraction completed.");

                statuslabel.Text = "Launcher update finished...";
                progressBar1.Value = 100;
                await Task.Delay(500).ConfigureAwait(true);

                WriteLog("Checking if launcher exists: " + launcherPath);
                if (!File.Exists(launcherPath))
                {
                    WriteLog("ERROR: Launcher file not found at: " + launcherPath);
                    MessageBox.Show(
                        "Launcher file not found at:\n" + launcherPath + "\n\nPlease check if the update was extracted correctly.",
                        "Update Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    statuslabel.Text = "Update failed: Launcher not found.";
                    return;
                }

                WriteLog("Restarting launcher...");
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = launcherPath,
                        UseShellExecute = true,
                        WorkingDirectory = extractionPath,
                    });
                    WriteLog("Update process completed successfully.");
                }
                catch (Exception ex)
                {
                    WriteLog("ERROR starting launcher: " + ex.Message);
                    MessageBox.Show("Error starting launcher:\n" + ex.Message, "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    statuslabel.Text = "Update failed: Could not start launcher.";
                    return;
                }

                // Reached only after the launcher has started.
                Application.Exit();
            }
            catch (Exception ex)
            {
                WriteLog("Error occurred: " + ex.Message);
                if (ex.InnerException != null)
                {
                    WriteLog("Inner: " + ex.InnerException.Message);
                }

                MessageBox.Show(
                    "An error occurred during the update:\n" + ex.Message +
                    "\n\nIf this keeps happening, install the latest TorreLio_Setup.exe manually.",
                    "Update Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                statuslabel.Text = "Update failed. Please try again.";
                progressBar1.Value = 0;
            }
            finally
            {
                WriteLog("Updater process ended.");
            }
        }

        /// <summary>
        /// When LauncherLaunchArgs.UseOpenSslCurl is set, curl alone decides and a failure throws.
        /// Otherwise the order is curl first if preferred, then native HTTPS, native HTTPS to an
        /// IPv4 literal, curl (a second time if preferred), and WebView2. An attempt counts only if
        /// IsValidZip accepts the file afterwards. lastError keeps only exceptions from the native
        /// and WebView2 attempts, so the final throw may carry an earlier error or the generic
        /// message.
        /// </summary>
        private async Task DownloadUpdateZipAsync(string updateFileUrl, string zipPath)
        {
            Exception lastError = null;

            if (LauncherLaunchArgs.UseOpenSslCurl)
            {
                WriteLog("OpenSSL curl forced by -UseOpenSslCurl");
                if (await TryDownloadZipOpenSslCurlAsync(updateFileUrl, zipPath).ConfigureAwait(true))
                    return;
                throw new IOException("OpenSSL curl download failed (-UseOpenSslCurl).");
            }

            if (LauncherLaunchArgs.PreferOpenSslCurl)
            {
                WriteLog("Trying bundled OpenSSL curl first (-PreferOpenSslCurl)...");
                if (await TryDownloadZipOpenSslCurlAsync(updateFileUrl, zipPath).ConfigureAwait(true))
                    return;
            }

            try
            {
                WriteLog("Trying native HTTPS download...");
                await DownloadZipNativeAsync(updateFileUrl, zipPath, null).ConfigureAwait(true);
                if (IsValidZip(zipPath))
                {
                    WriteLog("Native HTTPS download succeeded.");
                    return;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
                WriteLog("Native HTTPS download failed: " + ex.Message);
                TryDelete(zipPath);
            }

            try
            {
                string ipv4Url;
                string hostHeader;
                // This step is skipped when the host has no IPv4 address; a lookup failure also
                // ends in false. The original host name travels in the Host header.
                if (TryBuildIpv4Url(updateFileUrl, out ipv4Url, out hostHeader))
                {
                    WriteLog("Trying native HTTPS over IPv4 (" + ipv4Url + ")...");
                    await DownloadZipNativeAsync(ipv4Url, zipPath, hostHeader).ConfigureAwait(true);
                    if (IsValidZip(zipPath))
                    {
                        WriteLog("Native IPv4 HTTPS download succeeded.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
                WriteLog("Native IPv4 HTTPS download failed: " + ex.Message);
                TryDelete(zipPath);
            }

            if (await TryDownloadZipOpenSslCurlAsync(updateFileUrl, zipPath).ConfigureAwait(true))
                return;

            try
            {
                WriteLog("Trying WebView2 Chromium download...");
                statuslabel.Text = "Downloading update (Chromium)...";
                // The form itself hosts the hidden browser control. Progress values are clamped to
                // 0–100 before they reach the bar.
                await ChromiumDownloadHelper.DownloadFileAsync(
                    this,
                    updateFileUrl,
                    zipPath,
                    msg => WriteLog(msg),
                    pct => progressBar1.Value = Math.Max(0, Math.Min(100, pct)),
                    600000).ConfigureAwait(true);

                if (IsValidZip(zipPath))
                {
                    WriteLog("WebView2 Chromium download succeeded.");
                    return;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
                WriteLog("WebView2 Chromium download failed: " + ex.Message);
                TryDelete(zipPath);
            }

            throw lastError ?? new IOException("All update download methods failed.");
        }

        /// <summary>
        /// Tries the bundled curl normally, then with the IPv4-only flag, and returns true as soon
        /// as a valid zip exists. Each failure is logged and its file deleted, and no exception
        /// escapes, so false means curl is absent or both attempts failed.
        /// </summary>
        private async Task<bool> TryDownloadZipOpenSslCurlAsync(string updateFileUrl, string zipPath)
        {
            if (!OpenSslCurlDownloadHelper.IsAvailable)
            {
                WriteLog("Bundled OpenSSL curl.exe not found — skipping.");
                return false;
            }

            try
            {
                WriteLog("Trying bundled OpenSSL curl download...");
                statuslabel.Text = "Downloading update (OpenSSL curl)...";
                await OpenSslCurlDownloadHelper.DownloadToFileAsync(
                    updateFileUrl,
                    zipPath,
                    false,
                    pct => progressBar1.Value = Math.Max(0, Math.Min(100, pct))).ConfigureAwait(true);

                if (IsValidZip(zipPath))
                {
                    WriteLog("Bundled OpenSSL curl download succeeded.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteLog("Bundled OpenSSL curl download failed: " + ex.Message);
                TryDelete(zipPath);
            }

            try
            {
                WriteLog("Trying bundled OpenSSL curl -4 (IPv4-only) download...");
                statuslabel.Text = "Downloading update (OpenSSL curl IPv4)...";
                await OpenSslCurlDownloadHelper.DownloadToFileAsync(
                    updateFileUrl,
                    zipPath,
                    true,
                    pct => progressBar1.Value = Math.Max(0, Math.Min(100, pct))).ConfigureAwait(true);

                if (IsValidZip(zipPath))
                {
                    WriteLog("Bundled OpenSSL curl -4 download succeeded.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteLog("Bundled OpenSSL curl -4 download failed: " + ex.Message);
                TryDelete(zipPath);
            }

            return false;
        }

        /// <summary>
        /// Resolves the host with the system resolver and takes its first IPv4 address. The URL
        /// keeps its scheme, port, path and query, but its host becomes that address in dotted
        /// form, and originalHost returns the name. A parse or lookup failure returns false with
        /// both outputs null.
        /// </summary>
        private static bool TryBuildIpv4Url(string url, out string ipv4Url, out string originalHost)
        {
            ipv4Url = null;
            originalHost = null;

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return false;

            try
            {
                IPAddress address = Dns.GetHostAddresses(uri.Host)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

                if (address == null)
                    return false;

                UriBuilder builder = new UriBuilder(uri);
                builder.Host = address.ToString();
                ipv4Url = builder.Uri.ToString();
                originalHost = uri.Host;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The body is written to zipPath plus ".partial" and renamed only after the stream ends,
        /// so zipPath never holds a partly read response from here. A given hostHeaderOverride
        /// replaces the Host header, so a request to an IP literal still names the original server.
        /// Getting the response may take 120 s and stream reads and writes 300 s; redirects are
        /// followed.
        /// </summary>
        private async Task DownloadZipNativeAsync(string updateFileUrl, string zipPath, string hostHeaderOverride)
        {
            TryDelete(zipPath);

            string partialPath = zipPath + ".partial";
            TryDelete(partialPath);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(updateFileUrl);
            request.Method = "GET";
            request.UserAgent = "Mozilla/5.0";
            request.Timeout = 120000;
            request.ReadWriteTimeout = 300000;
            request.AllowAutoRedirect = true;

            if (!String.IsNullOrEmpty(hostHeaderOverride))
            {
                request.Host = hostHeaderOverride;
            }

            using (WebResponse response = await request.GetResponseAsync().ConfigureAwait(true))
            using (Stream responseStream = response.GetResponseStream())
            using (FileStream fileStream = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (responseStream == null)
                {
                    throw new IOException("Empty response when downloading update zip.");
                }

                byte[] buffer = new byte[81920];
                // ContentLength is -1 when the server sends no length. In that case the bar does
                // not move until the rename sets it to 100.
                long total = response.ContentLength;
                long downloaded = 0;
                int read;

                while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(true)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(true);
                    downloaded += read;

                    if (total > 0)
                    {
                        // The value is capped at 99, so 100 appears only once the file is in
                        // place. For example, 1,000,000 bytes read of a 2,000,000-byte body gives
                        // 50.
                        int percent = (int)Math.Min(99, downloaded * 100 / total);
                        progressBar1.Value = percent;
                        statuslabel.Text = String.Format("Downloading update... {0}%", percent);
                    }
                }
            }

            // File.Move does not overwrite, so any file at zipPath is removed first.
            if (File.Exists(zipPath))
                File.Delete(zipPath);

            File.Move(partialPath, zipPath);
            progressBar1.Value = 100;
        }

        /// <summary>
        /// Entries are extracted one at a time in archive order, each overwriting an existing file,
        /// with progress updated after each one.
        /// </summary>
        private async Task ExtractZipAsync(string zipPath, string extractionPath)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                int totalEntries = Math.Max(1, archive.Entries.Count);
                int processedEntries = 0;

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string fullPath = Path.Combine(extractionPath, entry.FullName);
                    // With extractionPath C:\Games\App the root is "C:\Games\App\". An entry named
                    // ..\x.dll then resolves to C:\Games\x.dll, fails the prefix test, and is
                    // logged and skipped. The trailing separator keeps a sibling such as
                    // C:\Games\App2 from passing. The second test admits an entry that resolves to
                    // the folder itself.
                    string safeRoot = Path.GetFullPath(extractionPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string absolutePath = Path.GetFullPath(fullPath);
                    if (!absolutePath.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase) &&
                        !String.Equals(Path.GetFullPath(extractionPath), absolutePath, StringComparison.OrdinalIgnoreCase))
                    {
                        WriteLog("Skipping unsafe zip entry: " + entry.FullName);
                        continue;
                    }

                    // An entry with an empty Name has a full name ending in a separator and stands
                    // for a directory.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(fullPath);
                        WriteLog("Created directory: " + fullPath);
                    }
                    else
                    {
                        string dir = Path.GetDirectoryName(fullPath);
                        if (!String.IsNullOrEmpty(dir))
                            Directory.CreateDirectory(dir);

                        entry.ExtractToFile(fullPath, true);
                        WriteLog("Extracted file: " + fullPath);
                    }

                    processedEntries++;
                    // Integer division rounds down: with 8 entries, the third gives 300/8 = 37.
                    // totalEntries is at least 1, which keeps the division defined.
                    int percent = (processedEntries * 100) / totalEntries;
                    statuslabel.Text = String.Format("Extracting files... {0}%", percent);
                    progressBar1.Value = percent;
                    // The short delay returns to the message loop, so the label and bar can
                    // repaint between entries.
                    await Task.Delay(1).ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// A file is valid only when it exists, is at least 64 bytes and opens as a zip with one or
        /// more entries. Any exception yields false. An empty zip is 22 bytes, so the size check
        /// rejects it before opening.
        /// </summary>
        private static bool IsValidZip(string zipPath)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                    return false;
                if (new FileInfo(zipPath).Length < 64)
                    return false;
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                    return archive.Entries.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletion failures are ignored, so cleanup never breaks the chain of download attempts.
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
