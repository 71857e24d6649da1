/*
 * Tests VersionManager's update check against a local server that serves patcher_config.xml under
 * /live. CreateManager wires every event into a list, so tests can assert the statuses, messages
 * and download requests in order. WriteLocalConfig writes the local version and language to a
 * config file for this test only. The cases cover a newer server version, equal versions, three
 * kinds of unreachable server, a server file with no version, reads during a check in progress,
 * creating the local config, and the rules NeedsUpdate follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using NORBEZA.Reborn.UI;
using Xunit;

namespace NORBEZA.Reborn.Managers.Tests
{
    public class VersionManagerTests
    {
        /// <summary>
        /// game_config.ini sits in the program folder, not the temp folder, and is read after runs
        /// that record a version.
        /// </summary>
        private static readonly string GameConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game_config.ini");
        /// <summary>
        /// Each instance gets a fresh folder; the file exists only after WriteLocalConfig or
        /// UpdateLocalVersion.
        /// </summary>
        private readonly string _configPath = Path.Combine(TestFiles.NewFolder(), "patcher_config.xml");
        private readonly List<string> _versionMessages = new List<string>();
        private readonly List<string> _statuses = new List<string>();
        private readonly List<string> _updatesAvailable = new List<string>();
        /// <summary>
        /// Each OnDownloadRequired raise stores its six strings as one array.
        /// </summary>
        private readonly List<string[]> _downloadRequests = new List<string[]>();

        private VersionManager CreateManager(string branchBaseUrl)
        {
            var manager = new VersionManager(new LoggingManager(), new LanguageManager(), _configPath);
            // Null skips the branch config, for the "not available" case and for tests that make
            // no request.
            if (branchBaseUrl != null)
                manager.SetBranchConfig(new BranchConfig { Name = "live", BaseUrl = branchBaseUrl });
            manager.OnVersionChecked += _versionMessages.Add;
            manager.OnStatusUpdate += _statuses.Add;
            manager.OnUpdateAvailable += _updatesAvailable.Add;
            manager.OnDownloadRequired += (a, b, c, d, e, f) => _downloadRequests.Add(new[] { a, b, c, d, e, f });
            return manager;
        }

        private void WriteLocalConfig(string version, string language)
        {
            // The single op element carries the version in ver and the language in Lang.
            File.WriteAllText(_configPath, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Versions><op ver=\"{version}\" Lang=\"{language}\" /></Versions>");
        }

        private static LocalHttpServer ServeServerVersion(string version)
        {
            // Only /live/patcher_config.xml answers 200, so a manager given BaseUrl + "/live" must
            // fetch the file directly under it.
            return new LocalHttpServer(LocalHttpServer.Serve("/live/patcher_config.xml",
                TestFiles.Utf8($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Versions><op ver=\"{version}\" /></Versions>")));
        }

        [Fact]
        public async Task CheckForUpdates_ServerNewer_RequestsDownloadForLocalLanguageAndEnglish()
        {
            WriteLocalConfig("1.0", "DE");
            using (var server = ServeServerVersion("1.2"))
            {
                await CreateManager(server.BaseUrl + "/live").CheckForUpdatesAsync();

                string live = server.BaseUrl + "/live/";
                Assert.Equal(new[] { "1.2" }, _updatesAvailable);
                // With Lang DE and server 1.2, the request lists the DE checksum URL, the program
                // folder, the DE base URL and "1.2", then the EN checksum and EN base URLs.
                Assert.Equal(new[]
                {
                    live + "DE/checksum.txt", AppDomain.CurrentDomain.BaseDirectory, live + "DE/", "1.2",
                    live + "EN/checksum.txt", live + "EN/",
                }, Assert.Single(_downloadRequests));
                // No ready status may appear while an update is pending.
                Assert.DoesNotContain("game_ready_to_play", _statuses);
            }
        }

        [Fact]
        public async Task CheckForUpdates_UpToDate_ReportsReadyAndRecordsVersionInGameConfig()
        {
            WriteLocalConfig("1.2", "EN");
            // Deleting the file first proves this run writes the Version line.
            File.Delete(GameConfigPath);
            using (var server = ServeServerVersion("1.2"))
            {
                var manager = CreateManager(server.BaseUrl + "/live");
                await manager.CheckForUpdatesAsync();

                // Only the last status is checked, since earlier ones may differ.
                Assert.Equal("game_ready_to_play", _statuses[_statuses.Count - 1]);
                Assert.Contains("Version up to date: 1.2", _versionMessages);
                Assert.Empty(_downloadRequests);
                Assert.True(manager.LastServerVersionCheckSucceeded);
                Assert.Contains("Version=1.2", File.ReadAllLines(GameConfigPath));
            }
        }

        [Theory]
        [InlineData("404", "Using local version: 1.0 (server unavailable)")]
        [InlineData("nothing listens", "Using local version: 1.0 (network error)")]
        [InlineData("no branch config", "Using local version: 1.0 (branch config not available)")]
        public async Task CheckForUpdates_ServerUnavailable_UsesLocalVersionWithoutDownload(string failure, string expectedMessage)
        {
            WriteLocalConfig("1.0", "EN");
            // This server answers 404 to everything; only the "404" case points at it.
            using (var server = new LocalHttpServer(context => LocalHttpServer.Reply(context, 404, null)))
            {
                // The three failures are a 404 from the live server, a free port where nothing
                // listens, and no branch config at all.
                string baseUrl = failure == "404" ? server.BaseUrl + "/live"
                    : failure == "nothing listens" ? $"http://127.0.0.1:{LocalHttpServer.FreePort()}/live"
                    : null;
                var manager = CreateManager(baseUrl);
                await manager.CheckForUpdatesAsync();

                Assert.Contains(expectedMessage, _versionMessages);
                Assert.Empty(_downloadRequests);
                Assert.Empty(_updatesAvailable);
                // Every one of these failures leaves LastServerVersionCheckSucceeded false.
                Assert.False(manager.LastServerVersionCheckSucceeded);
            }
        }

        /// <summary>
        /// The server holds the check's request until the version has been read from another
        /// thread, as the launcher's UI thread does.
        /// </summary>
        [Fact]
        public async Task ServerVersionReads_DoNotWaitForACheckInProgress()
        {
            WriteLocalConfig("1.2", "EN");
            using (var release = new ManualResetEventSlim())
            using (var server = new LocalHttpServer(context =>
            {
                // The handler blocks until release is set, so the check's request stays open.
                release.Wait();
                LocalHttpServer.Serve("/live/patcher_config.xml", TestFiles.Utf8("<Versions><op ver=\"1.3\" /></Versions>"))(context);
            }))
            {
                var manager = CreateManager(server.BaseUrl + "/live");
                // The check runs on a worker thread, and its request hangs on the blocked handler.
                Task<string> check = Task.Run(() => manager.GetLatestServerVersion(false));
                try
                {
                    // Requests are recorded before the handler runs, so a non-empty bag means the
                    // check's request is in flight.
                    Assert.True(SpinWait.SpinUntil(() => !server.Requests.IsEmpty, 5000));
                    // Before any result arrives, the version reads as null and the success flag as
                    // false.
                    Task<bool> read = Task.Run(() => manager.LastKnownServerVersion == null && !manager.LastServerVersionCheckSucceeded);
                    // If the read waited for the check, the two-second delay would win and this
                    // assertion would fail instead of deadlocking.
                    Assert.Same(read, await Task.WhenAny(read, Task.Delay(2000)));
                    Assert.True(await read);
                }
                finally
                {
                    // Releasing the handler in finally lets the check finish even when an
                    // assertion above fails.
                    release.Set();
                }

                // After release, the served version 1.3 is both returned and stored.
                Assert.Equal("1.3", await check);
                Assert.Equal("1.3", manager.LastKnownServerVersion);
                Assert.True(manager.LastServerVersionCheckSucceeded);
            }
        }

        [Fact]
        public void UpdateLocalVersion_WithoutConfig_CreatesItAndVersionInfoReportsIt()
        {
            string recorded = null;
            // With no branch config, no server is needed.
            var manager = CreateManager(null);
            manager.OnVersionUpdated += version => recorded = version;

            // Only the folder exists at _configPath, so UpdateLocalVersion has to create the file.
            Assert.True(manager.UpdateLocalVersion("1.3"));

            var doc = new XmlDocument();
            doc.Load(_configPath);
            Assert.Equal("1.3", doc.SelectSingleNode("/Versions/op/@ver").Value);
            Assert.Equal("1.3", recorded);
            Assert.Contains("Version=1.3", File.ReadAllLines(GameConfigPath));
            // The language reports EN even though no language was ever written.
            Assert.StartsWith("Local: 1.3 | Language: EN | Launcher Ver: ", manager.GetVersionInfo());
        }

        /// <summary>
        /// "1.9" is older than "1.10", so the parts are compared as numbers; an empty or "0.0"
        /// local version needs an update, and a server version that is "0.0", null or "v1.2" never
        /// triggers one.
        /// </summary>
        [Theory]
        [InlineData("1.0", "1.2", true)]
        [InlineData("1.9", "1.10", true)]
        [InlineData("0.0", "1.2", true)]
        [InlineData("", "1.2", true)]
        [InlineData("1.2", "1.2", false)]
        [InlineData("1.3", "1.2", false)]
        [InlineData("1.0", "0.0", false)]
        [InlineData("1.0", null, false)]
        [InlineData("1.0", "v1.2", false)]
        public void NeedsUpdate_FollowsTheVersionRules(string localVersion, string serverVersion, bool expected)
        {
            Assert.Equal(expected, CreateManager(null).NeedsUpdate(localVersion, serverVersion));
        }

        [Fact]
        public async Task CheckForUpdates_ServerWithoutVersion_CountsAsFailedCheck()
        {
            // The server file has no op element, so no server version can be read.
            WriteLocalConfig("0.0", "EN");
            using (var server = new LocalHttpServer(LocalHttpServer.Serve("/live/patcher_config.xml", TestFiles.Utf8("<Versions />"))))
            {
                await CreateManager(server.BaseUrl + "/live").CheckForUpdatesAsync();

                // The last status reports the fetch error, and no download is requested.
                Assert.Equal("error_fetching_server_version", _statuses[_statuses.Count - 1]);
                Assert.Empty(_downloadRequests);
            }
        }
    }
}
