/*
 * Runs the built Updater.exe under mono as a separate process, from a copy in a fresh folder. It
 * then checks updater.log, the unpacked files and the record the launcher copy writes when
 * started. CopyUpdater copies the build output and writes DownloadBaseUrl into the copied config.
 * MakeUpdateZip builds a zip holding launcher.version "2.0" and a 5000-byte data file. RunUpdater
 * polls the process and, optionally, the log. The cases cover a zip given on the command line, a
 * download from a local server in three client modes, and a non-zip file with no reachable server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace NORBEZA.Reborn.Managers.Tests
{
    /// <summary>
    /// Runs Updater.exe itself under Mono, from a copy of its build output, with the stand-in
    /// launcher. The display comes from xvfb-run around the test command.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// The launcher executable that is copied beside the Updater, and the file it leaves behind
        /// once started.
        /// </summary>
        private const string LauncherName = "JALVELIOLauncher.exe";
        private const string LauncherRecord = "JALVELIOLauncher.started";
        /// <summary>
        /// xUnit creates a new class instance for each test, so every case gets its own pair of
        /// empty folders.
        /// </summary>
        private readonly string _appFolder = TestFiles.NewFolder();
        private readonly string _workFolder = TestFiles.NewFolder();

        private string UpdaterLog => Path.Combine(_appFolder, "updater.log");

        private void CopyUpdater(string downloadBaseUrl)
        {
            string output = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater");
            foreach (string file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                // The Substring drops the output folder and its separator, so the relative layout
                // is kept; for example, Updater/de/x.dll is copied into _appFolder/de/x.dll.
                string target = Path.Combine(_appFolder, file.Substring(output.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            string configPath = Path.Combine(_appFolder, "Updater.exe.config");
            // The text must match the config's empty DownloadBaseUrl entry exactly, or the value
            // stays empty.
            File.WriteAllText(configPath, File.ReadAllText(configPath)
                .Replace("key=\"DownloadBaseUrl\" value=\"\"", $"key=\"DownloadBaseUrl\" value=\"{downloadBaseUrl}\""));
        }

        private string MakeUpdateZip()
        {
            string source = Path.Combine(_workFolder, "update");
            Directory.CreateDirectory(Path.Combine(source, "data"));
            File.WriteAllText(Path.Combine(source, "launcher.version"), "2.0");
            // The bytes cycle 0 to 255 over 5000 bytes, so the unpacked length shows the whole
            // file came through.
            File.WriteAllBytes(Path.Combine(source, "data", "ui.pk2"), Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            string zipPath = Path.Combine(_workFolder, "update.zip");
            // Entry paths are relative to the source folder: launcher.version and data/ui.pk2.
            ZipFile.CreateFromDirectory(source, zipPath);
            return zipPath;
        }

        /// <summary>
        /// Waits for the Updater to exit, or, with stopWhenLogHas, ends it once updater.log holds
        /// that text (the error dialog waits for a click).
        /// </summary>
        private string RunUpdater(string arguments, string stopWhenLogHas = null)
        {
            // mono receives the quoted Updater path followed by the caller's arguments, with the
            // app folder as working directory.
            using (Process updater = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(_appFolder, "Updater.exe")}\" {arguments}")
            {
                UseShellExecute = false,
                WorkingDirectory = _appFolder,
            }))
            {
                var watch = Stopwatch.StartNew();
                // Polls every 200 ms for up to 60 seconds; when stopWhenLogHas is set, each pass
                // also checks the log.
                while (!updater.WaitForExit(200) && watch.Elapsed < TimeSpan.FromSeconds(60))
                {
                    if (stopWhenLogHas != null && File.Exists(UpdaterLog) && File.ReadAllText(UpdaterLog).Contains(stopWhenLogHas))
                        break;
                }

                // The process is killed if it is still running, whether the log text was found or
                // the time ran out.
                if (!updater.HasExited)
                    updater.Kill();
                // Only a timeout fails here, since a break on log text leaves the elapsed time
                // under 60 seconds; the message includes the log.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Updater did not finish:\n" + ReadUpdaterLog());
            }

            return ReadUpdaterLog();
        }

        private string ReadUpdaterLog() => File.Exists(UpdaterLog) ? File.ReadAllText(UpdaterLog) : "(no updater.log)";

        /// <summary>
        /// The stand-in launcher writes its record asynchronously from the Updater's exit.
        /// </summary>
        private static string WaitForLauncherRecord(string launcherFolder)
        {
            string record = Path.Combine(launcherFolder, LauncherRecord);
            // Waits at most 50 times 100 ms, about five seconds, for the record to appear.
            for (int i = 0; i < 50 && !File.Exists(record); i++)
                Thread.Sleep(100);
            return File.Exists(record) ? File.ReadAllText(record) : "(launcher not started)";
        }

        [Fact]
        public void ZipOnCommandLine_IsUnpackedIntoFolderAndGivenLauncherRestarted()
        {
            // The download URL stays empty because the zip is given directly.
            CopyUpdater("");
            string extractFolder = Path.Combine(_workFolder, "game");
            string launcherFolder = Path.Combine(_workFolder, "launcher");
            Directory.CreateDirectory(extractFolder);
            Directory.CreateDirectory(launcherFolder);
            File.Copy(Path.Combine(_appFolder, LauncherName), Path.Combine(launcherFolder, LauncherName));

            // Passes three arguments: the zip, the folder to unpack into and the launcher to
            // start.
            string log = RunUpdater($"\"{MakeUpdateZip()}\" \"{extractFolder}\" \"{Path.Combine(launcherFolder, LauncherName)}\"");

            Assert.Contains("Using pre-downloaded zip", log);
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(extractFolder, "launcher.version")));
            Assert.Equal(5000, new FileInfo(Path.Combine(extractFolder, "data", "ui.pk2")).Length);
            Assert.Contains("Update process completed successfully.", log);
            Assert.StartsWith("started in " + extractFolder, WaitForLauncherRecord(launcherFolder));
        }

        [Theory]
        [InlineData("", "Native HTTPS download succeeded.", "UA=Mozilla/5.0")]
        [InlineData("-UseOpenSslCurl", "OpenSSL curl mode: forced (-UseOpenSslCurl)", "UA=curl/")]
        [InlineData("-PreferOpenSslCurl", "Trying bundled OpenSSL curl first (-PreferOpenSslCurl)", "UA=curl/")]
        public void NoZipGiven_DownloadsFromDownloadBaseUrlUnpacksBesideProgramAndRestartsLauncher(string flag, string expectedLog, string expectedClient)
        {
            byte[] zip = File.ReadAllBytes(MakeUpdateZip());
            // Any path under /launcher/ gets the zip, so the exact file name the Updater asks for
            // is not pinned down.
            using (var server = new LocalHttpServer(context => LocalHttpServer.Reply(context, context.Request.Url.AbsolutePath.StartsWith("/launcher/") ? 200 : 404, zip)))
            {
                CopyUpdater(server.BaseUrl);

                // Only the flag is given, with no zip, so the Updater downloads and unpacks into
                // its own folder.
                string log = RunUpdater(flag);

                Assert.Contains(expectedLog, log);
                // The recorded user agent tells the native client ("Mozilla/5.0") apart from curl
                // ("curl/").
                Assert.Contains(server.Requests, request => request.Contains(expectedClient));
                Assert.Equal("2.0", File.ReadAllText(Path.Combine(_appFolder, "launcher.version")));
                Assert.Contains("Update process completed successfully.", log);
                Assert.StartsWith("started in " + _appFolder, WaitForLauncherRecord(_appFolder));
            }
        }

        [Fact]
        public void NotAZipAndNoServer_EndsInErrorAndLogSaysWhy()
        {
            // Nothing listens on this free port, so every download attempt fails to connect.
            CopyUpdater($"http://127.0.0.1:{LocalHttpServer.FreePort()}");
            string notAZip = Path.Combine(_workFolder, "update.txt");
            File.WriteAllText(notAZip, "not a zip");

            // The text file is passed where a zip is expected; the run stops once the error is
            // logged.
            string log = RunUpdater($"\"{notAZip}\"", "Error occurred:");

            Assert.Contains("Native HTTPS download failed", log);
            Assert.Contains("Bundled OpenSSL curl download failed", log);
            Assert.Contains("Error occurred:", log);
            // The run must fail before extraction starts and must not start the launcher.
            Assert.DoesNotContain("Extracting update file", log);
            Assert.False(File.Exists(Path.Combine(_appFolder, LauncherRecord)));
        }
    }
}
