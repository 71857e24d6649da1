using System;
using System.Windows.Forms;
using NORBEZA.Reborn.Managers;
using NORBEZA.Reborn.UI;

namespace VersionCheck
{
    /// <summary>
    /// Does the launcher's part for the library: checks the game version in patcher_config.xml
    /// beside this program against a branch's patch server and prints what the launcher is told.
    /// Usage: VersionCheck.exe BRANCH_BASE_URL
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: VersionCheck.exe BRANCH_BASE_URL");
                return 2;
            }

            var loggingManager = new LoggingManager();
            var languageManager = new LanguageManager();
            var versionManager = new VersionManager(loggingManager, languageManager);
            versionManager.SetBranchConfig(new BranchConfig { Name = "live", BaseUrl = args[0] });

            // A console program has no message loop for the page form, so the check's continuations
            // must not be posted to it.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using (var page = new Form())
            using (var uiManager = new UIManager(loggingManager, page))
            {
                versionManager.OnVersionChecked += message => Console.WriteLine("version: " + message);
                versionManager.OnUpdateAvailable += version => Console.WriteLine("update available: " + version);
                versionManager.OnStatusUpdate += status =>
                {
                    Console.WriteLine("status: " + status);
                    uiManager.UpdateStatus(status);
                };
                versionManager.OnDownloadRequired += (checksumUrl, localPath, serverUrl, serverVersion, baseChecksumUrl, baseServerUrl) =>
                {
                    Console.WriteLine("download required: version " + serverVersion + " into " + localPath);
                    Console.WriteLine("  checksum list: " + checksumUrl);
                    Console.WriteLine("  files:         " + serverUrl);
                    Console.WriteLine("  EN checksums:  " + baseChecksumUrl);
                    Console.WriteLine("  EN files:      " + baseServerUrl);
                };

                versionManager.CheckForUpdatesAsync().GetAwaiter().GetResult();
                Console.WriteLine("game ready to play: " + uiManager.IsGameReadyToPlay);
            }

            return 0;
        }
    }
}
