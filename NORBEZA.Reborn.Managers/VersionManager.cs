/*
 * Tracks the installed game version in a local XML file (ver and Lang attributes on /Versions/op),
 * fetches the same structure from a branch-specific server URL, compares the two, and raises
 * events so the launcher UI can show status and start downloads. The usual path is
 * CheckForUpdatesAsync: it reads the local version, runs GetLatestServerVersion on a pool thread
 * without starting a download, then schedules a download, marks the game ready, or reports an
 * error. A branch config must be supplied through SetBranchConfig before a check can reach the
 * network or a download can be scheduled. Checks and scheduling share _serverVersionLock. The last
 * valid server version is cached and reused when later network checks fail.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Xml;
using System.Reflection;
using System.Threading;
using NORBEZA.Reborn.UI;
namespace NORBEZA.Reborn.Managers
{
    public class VersionManager
    {
        private readonly LoggingManager _loggingManager;
        private readonly LanguageManager _languageManager;
        private readonly string _configFilePath;
        /// <summary>
        /// Null until SetBranchConfig supplies one; while null, server checks return the local
        /// version and TryScheduleDownload refuses to proceed.
        /// </summary>
        private BranchConfig _branchConfig;
        /// <summary>
        /// Serialises the checks that write the cached server version and the success flag. The
        /// UI thread reads both fields without it, so it never waits for a check in progress.
        /// </summary>
        private readonly object _serverVersionLock = new object();
        /// <summary>
        /// Cleared at the start of each check; set true only for a server reply other than blank or
        /// "0.0", or when the cached server version is used as a fallback.
        /// </summary>
        private volatile bool _lastServerVersionCheckSucceeded;
        /// <summary>
        /// Written only by a valid server reply and never cleared, so one good reply stays
        /// available as the fallback for later failed checks.
        /// </summary>
        private volatile string _lastKnownServerVersion;
        /// <summary>
        /// Passed as the per-attempt download timeout; if all three attempts run to it with two 2 s
        /// pauses, a check can take about 15+2+15+2+15 = 49 s.
        /// </summary>
        private const int ServerVersionTimeoutMs = 15000;
        private const int ServerVersionMaxAttempts = 3;
        private const int ServerVersionRetryDelayMs = 2000;

        public string LastKnownServerVersion
        {
            get { return _lastKnownServerVersion; }
        }

        public bool LastServerVersionCheckSucceeded
        {
            get { return _lastServerVersionCheckSucceeded; }
        }
        
        // Events for communication with UI/Launcher
        public event Action<string> OnVersionChecked;
        public event Action<string> OnUpdateAvailable;
        public event Action<string> OnVersionUpdated;
        public event Action<string> OnStatusUpdate;
        
        // Event to notify launcher UI that download is required
        public event Action<string, string, string, string, string, string> OnDownloadRequired;

        public VersionManager(LoggingManager loggingManager, LanguageManager languageManager, string configFilePath = null)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _languageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager));
            // The default resolves against the application's base directory, not the current
            // working directory.
            _configFilePath = configFilePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patcher_config.xml");
        }
        
        public string ConfigFilePath => _configFilePath;
        
        /// <summary>
        /// Writes a minimal file only when none exists; errors are logged and swallowed, so
        /// UpdateLocalVersion's next Load then throws into its own catch.
        /// </summary>
        private void EnsureConfigFileExists()
        {
            try
            {
                if (!File.Exists(_configFilePath))
                {
                    XmlDocument doc = new XmlDocument();
                    XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                    doc.AppendChild(xmlDeclaration);
                    
                    XmlElement versions = doc.CreateElement("Versions");
                    doc.AppendChild(versions);
                    
                    XmlElement op = doc.CreateElement("op");
                    // "0.0" is treated as "nothing installed", so NeedsUpdate reports an update
                    // for any real server version.
                    op.SetAttribute("ver", "0.0");
                    op.SetAttribute("Lang", _languageManager?.CurrentLanguage ?? "EN");
                    versions.AppendChild(op);
                    
                    doc.Save(_configFilePath);
                    _loggingManager.LogInfo("Created patcher_config.xml with default values");
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error creating patcher_config.xml: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Passing null clears the config, after which server checks return the local version and
        /// TryScheduleDownload returns false.
        /// </summary>
        public void SetBranchConfig(BranchConfig branchConfig)
        {
            _branchConfig = branchConfig;
            if (branchConfig == null)
            {
                _loggingManager?.LogInfo("Branch config cleared in VersionManager - will use production branch from server");
            }
        }

        /// <summary>
        /// Returns "0.0" when the file, node or ver attribute is missing, or when reading fails.
        /// languageCode is set before the try, so every exit leaves it at least at the current
        /// language. Example: with no file, the result is "0.0" and CurrentLanguage.
        /// </summary>
        public string GetLocalVersion(out string languageCode)
        {
            languageCode = _languageManager.CurrentLanguage;
            try
            {
                if (File.Exists(_configFilePath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(_configFilePath);
                    XmlNode versionNode = doc.SelectSingleNode("/Versions/op");
                    languageCode = versionNode?.Attributes["Lang"]?.Value ?? _languageManager.CurrentLanguage;
                    return versionNode?.Attributes["ver"]?.Value ?? "0.0";
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error reading local version", ex);
                OnStatusUpdate?.Invoke("Error reading local version: " + ex.Message + ". Your connection has been blocked, try using a VPN.");
            }
            return "0.0";
        }
        
        /// <summary>
        /// When the check fails it returns the local version. The follow-up TryScheduleDownload
        /// then compares local with local, and NeedsUpdate returns false, so no download starts.
        /// The download step runs after the lock is released and takes it again itself.
        /// </summary>
        public string GetLatestServerVersion(bool triggerDownloadIfNeeded = true)
        {
            string serverVersion;
            lock (_serverVersionLock)
            {
                serverVersion = GetLatestServerVersionLocked();
            }

            if (triggerDownloadIfNeeded && !string.IsNullOrWhiteSpace(serverVersion))
            {
                TryScheduleDownload(serverVersion);
            }

            return serverVersion;
        }

        /// <summary>
        /// Returns true only when a download was requested. The comparison, URL building and the
        /// OnUpdateAvailable/OnVersionChecked events all happen under the lock. OnDownloadRequired
        /// fires after release, so a slow handler does not keep other checks waiting.
        /// </summary>
        public bool TryScheduleDownload(string serverVersion)
        {
            string checksumUrl = null;
            string localPath = null;
            string serverUrl = null;
            string baseChecksumUrl = null;
            string baseServerUrl = null;
            Action downloadAction = null;

            lock (_serverVersionLock)
            {
                if (_branchConfig == null)
                {
                    _loggingManager.LogWarning("Cannot proceed with update - branch config required but not available");
                    OnStatusUpdate?.Invoke("Branch configuration required for update. Please ensure branch config is available.");
                    return false;
                }

                // The file is re-read each time, so a version written by UpdateLocalVersion since
                // the last check is taken into account.
                string localVersion = GetLocalVersion(out var languageCode);

                // Equal versions, a blank or "0.0" server version, and a newer local version all
                // stop here; only the last case is logged.
                if (!NeedsUpdate(localVersion, serverVersion))
                {
                    if (IsVersionNewer(localVersion, serverVersion))
                    {
                        _loggingManager.LogInfo($"Local version ({localVersion}) is newer than server ({serverVersion}); no download needed");
                    }
                    return false;
                }

                _loggingManager.LogInfo($"Update available: local {localVersion} -> server {serverVersion}, starting download process");

                checksumUrl = _languageManager.GetLanguageChecksumUrl(languageCode, _branchConfig);
                localPath = AppDomain.CurrentDomain.BaseDirectory;
                serverUrl = _languageManager.GetLanguageServerUrl(languageCode, _branchConfig);
                // The EN URLs are passed alongside the language-specific ones, even when the
                // language is already EN.
                baseChecksumUrl = _languageManager.GetLanguageChecksumUrl("EN", _branchConfig);
                baseServerUrl = _languageManager.GetLanguageServerUrl("EN", _branchConfig);

                // The lambda captures the locals assigned above, so invoking it after the lock is
                // released still uses these values.
                downloadAction = () =>
                {
                    OnDownloadRequired?.Invoke(checksumUrl, localPath, serverUrl, serverVersion, baseChecksumUrl, baseServerUrl);
                };
                OnUpdateAvailable?.Invoke(serverVersion);
                OnVersionChecked?.Invoke($"Update available: {localVersion} -> {serverVersion}");
            }

            downloadAction?.Invoke();
            if (downloadAction != null)
            {
                _loggingManager.LogInfo("Download required event dispatched to launcher UI");
            }

            return downloadAction != null;
        }

        /// <summary>
        /// Callers must hold _serverVersionLock. The result is the fresh server version, the cached
        /// server version, or the local version. The success flag is true for the first two and
        /// false for a local fallback, so callers read it to tell which they got.
        /// </summary>
        private string GetLatestServerVersionLocked()
        {
            // Cleared first so that every early return and exception path reports failure unless a
            // later step sets it again.
            _lastServerVersionCheckSucceeded = false;
            try
            {
                FileDownloadHelper.EnableCompatibleTls();

                // Return local version if branch config not available
                if (_branchConfig == null)
                {
                    var localVer = GetLocalVersion(out var _);
                    OnVersionChecked?.Invoke($"Using local version: {localVer} (branch config not available)");
                    return localVer;
                }

                var url = DownloadConfigManager.GetPatcherConfigUrl(_branchConfig);

                var doc = new XmlDocument();
                var xmlContent = DownloadServerConfigWithRetry(url);
                // Malformed XML throws XmlException here, which reaches the general catch and
                // takes the cached-or-local fallback.
                doc.LoadXml(xmlContent);

                var versionNode = doc.SelectSingleNode("/Versions/op");
                // A reply without /Versions/op or its ver attribute maps to "0.0", which counts as
                // a failed check below.
                var serverVersion = versionNode?.Attributes["ver"]?.Value ?? "0.0";
                _lastServerVersionCheckSucceeded = !string.IsNullOrWhiteSpace(serverVersion)
                    && serverVersion != "0.0";
                var localVersion = GetLocalVersion(out _);

                if (!_lastServerVersionCheckSucceeded)
                {
                    _loggingManager.LogWarning("Server returned an invalid game version.");
                    // The cache is left as it was, so an earlier valid server version can still
                    // serve later network fallbacks.
                    return localVersion;
                }

                _lastKnownServerVersion = serverVersion;

                if (NeedsUpdate(localVersion, serverVersion))
                {
                    OnVersionChecked?.Invoke($"Update available: {localVersion} -> {serverVersion}");
                }
                else
                {
                    if (IsVersionNewer(localVersion, serverVersion))
                    {
                        _loggingManager.LogInfo($"Local version ({localVersion}) is newer than server ({serverVersion}); no download needed");
                    }
                    OnVersionChecked?.Invoke($"Version up to date: {localVersion}");
                }

                return serverVersion;
            }
            catch (WebException webEx)
            {
                // Exceptions without an HttpWebResponse skip the status checks and go to the
                // cached-or-local fallback below.
                var webResponse = webEx.Response as HttpWebResponse;
                if (webResponse != null)
                {
                    // 404, 403 and 503 return the local version directly and never use the cached
                    // server version that other failures fall back to.
                    if (webResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        // The URL is rebuilt only so it can appear in the log message.
                        var configUrl = _branchConfig != null ? 
                            DownloadConfigManager.GetPatcherConfigUrl(_branchConfig) : 
                            "unknown";
                        _loggingManager.LogWarning($"Patcher config not found (404) at {configUrl}. Using local version.");
                        var localVersion = GetLocalVersion(out var _);
                        OnVersionChecked?.Invoke($"Using local version: {localVersion} (server unavailable)");
                        return localVersion;
                    }

                    if (webResponse.StatusCode == HttpStatusCode.Forbidden ||
                        webResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        _loggingManager.LogWarning($"Server access denied or unavailable ({webResponse.StatusCode}). Using local version.");
                        return GetLocalVersion(out _);
                    }
                }

                _loggingManager.LogError("Network error retrieving latest version", webEx);
                return GetVersionFallbackOnNetworkError("network error");
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error retrieving latest version", ex);
                return GetVersionFallbackOnNetworkError("error");
            }
        }

        /// <summary>
        /// Retries only transient errors, and only before the last attempt. Example: three timeouts
        /// sleep twice, and the third is not caught by the retry filter because attempt equals the
        /// maximum. It ends the loop and is rethrown.
        /// </summary>
        private string DownloadServerConfigWithRetry(string serverConfigUrl)
        {
            Exception lastError = null;
            for (var attempt = 1; attempt <= ServerVersionMaxAttempts; attempt++)
            {
                try
                {
                    return FileDownloadHelper.DownloadStringSync(serverConfigUrl, userAgent: "Mozilla/5.0",
                        timeoutMs: ServerVersionTimeoutMs, allowChromiumFallback: true);
                }
                catch (Exception ex) when (attempt < ServerVersionMaxAttempts && IsTransientNetworkError(ex))
                {
                    lastError = ex;
                    _loggingManager.LogWarning(
                        $"Version check attempt {attempt}/{ServerVersionMaxAttempts} failed ({ex.Message}); retrying...");
                    Thread.Sleep(ServerVersionRetryDelayMs);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    break;
                }
            }

            // Rethrowing as WebException lets the caller's WebException handler inspect the HTTP
            // status for 404, 403 and 503.
            if (lastError is WebException webEx)
            {
                throw webEx;
            }

            // lastError is null only if the loop never ran, which needs ServerVersionMaxAttempts
            // below 1.
            throw lastError ?? new WebException("Failed to retrieve server version");
        }

        /// <summary>
        /// HTTP error responses report WebExceptionStatus.ProtocolError, which is not in this list,
        /// so a 404 or 503 fails at once without a retry; any IOException is retried.
        /// </summary>
        private static bool IsTransientNetworkError(Exception ex)
        {
            if (ex is WebException webEx)
            {
                return webEx.Status == WebExceptionStatus.Timeout ||
                       webEx.Status == WebExceptionStatus.ConnectFailure ||
                       webEx.Status == WebExceptionStatus.ConnectionClosed ||
                       webEx.Status == WebExceptionStatus.ReceiveFailure ||
                       webEx.Status == WebExceptionStatus.SendFailure ||
                       webEx.Status == WebExceptionStatus.NameResolutionFailure;
            }

            return ex is IOException;
        }

        /// <summary>
        /// Prefers the cached server version over the local one and marks the check successful when
        /// it does, so CheckForUpdatesAsync treats it like a fresh reply. Example: cached "2.1" and
        /// local "2.0" return "2.1", and the caller sees an update.
        /// </summary>
        private string GetVersionFallbackOnNetworkError(string reason)
        {
            var localVersion = GetLocalVersion(out _);
            if (!string.IsNullOrEmpty(_lastKnownServerVersion) &&
                _lastKnownServerVersion != "0.0")
            {
                _loggingManager.LogWarning(
                    $"Using cached server version ({_lastKnownServerVersion}) due to {reason}.");
                _lastServerVersionCheckSucceeded = true;
                OnVersionChecked?.Invoke($"Using cached server version: {_lastKnownServerVersion} ({reason})");
                return _lastKnownServerVersion;
            }

            OnVersionChecked?.Invoke($"Using local version: {localVersion} ({reason})");
            return localVersion;
        }

        /// <summary>
        /// Same rule NeedsUpdate applies to both inputs: blank or "0.0" means no usable version.
        /// </summary>
        private static bool IsValidGameVersion(string version)
        {
            return !string.IsNullOrWhiteSpace(version) && version != "0.0";
        }

        /// <summary>
        /// Returns a display string, "Launcher Ver: " plus the executing assembly's file version,
        /// or a fixed message when the attribute is absent or reading fails.
        /// </summary>
        public string GetApplicationVersion()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                return fileVersion != null ? $"Launcher Ver: {fileVersion.Version}" : "File Version not found";
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error getting application version", ex);
                return "Version not found";
            }
        }

        /// <summary>
        /// Creates the file with defaults if missing, rewrites ver, syncs through
        /// GameProcessManager.UpdateConfigVersionStatic and raises OnVersionUpdated. Returns false
        /// when /Versions/op is missing or any step throws.
        /// </summary>
        public bool UpdateLocalVersion(string newVersion)
        {
            try
            {
                EnsureConfigFileExists();
                
                XmlDocument doc = new XmlDocument();
                doc.Load(_configFilePath);
                XmlNode versionNode = doc.SelectSingleNode("/Versions/op");
                
                if (versionNode != null)
                {
                    // If op exists without a ver attribute, the indexer yields null and this
                    // throws; the catch then returns false.
                    versionNode.Attributes["ver"].Value = newVersion;
                    doc.Save(_configFilePath);
                    GameProcessManager.UpdateConfigVersionStatic(newVersion, null);
                    OnVersionUpdated?.Invoke(newVersion);
                    return true;
                }
                else
                {
                    _loggingManager.LogError("Version node not found in config file");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Failed to update local version to {newVersion}", ex);
                return false;
            }
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the captured context, so the events after the await are
        /// raised on the caller's thread, such as the UI thread, when one exists.
        /// </summary>
        public async Task CheckForUpdatesAsync()
        {
            try
            {
                OnStatusUpdate?.Invoke("checking_updates");
                var localVersion = GetLocalVersion(out _);
                OnVersionChecked?.Invoke($"Version: {localVersion}");
                var checkSucceeded = false;
                var serverVersion = await Task.Run(() =>
                {
                    var version = GetLatestServerVersion(triggerDownloadIfNeeded: false);
                    // Copied into a captured local inside the task, directly after the check it
                    // describes.
                    checkSucceeded = LastServerVersionCheckSucceeded;
                    return version;
                }).ConfigureAwait(true);
                
                // Example: local "0.0" with the server unreachable and nothing cached yields
                // server "0.0". NeedsUpdate is false, checkSucceeded is false and the local
                // version is invalid, so the error status is raised.
                if (NeedsUpdate(localVersion, serverVersion))
                {
                    OnVersionChecked?.Invoke($"Updating to: {serverVersion}");
                    TryScheduleDownload(serverVersion);
                }
                else if (checkSucceeded)
                {
                    GameProcessManager.UpdateConfigVersionStatic(localVersion, null);
                    OnStatusUpdate?.Invoke("game_ready_to_play");
                }
                else if (IsValidGameVersion(localVersion) && !NeedsUpdate(localVersion, serverVersion))
                {
                    GameProcessManager.UpdateConfigVersionStatic(localVersion, null);
                    OnStatusUpdate?.Invoke("game_ready_to_play");
                    _loggingManager.LogWarning(
                        $"Server version check unavailable; allowing play with local version {localVersion}");
                }
                else
                {
                    OnStatusUpdate?.Invoke("error_fetching_server_version");
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error checking for updates", ex);
                OnStatusUpdate?.Invoke("Error checking for updates: " + ex.Message + ". Your connection has been blocked, try using a VPN.");
            }
        }

        /// <summary>
        /// A blank or "0.0" server version never needs an update. A blank or "0.0" local version
        /// needs one for any other server version. Otherwise the server version must compare
        /// strictly greater.
        /// </summary>
        public bool NeedsUpdate(string localVersion, string serverVersion)
        {
            if (string.IsNullOrWhiteSpace(serverVersion) || serverVersion == "0.0")
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(localVersion) || localVersion == "0.0")
            {
                return true;
            }

            return IsVersionNewer(serverVersion, localVersion);
        }

        /// <summary>
        /// System.Version needs two to four numeric parts; "1" or "1.2a" throws, is logged, and
        /// returns false.
        /// </summary>
        public bool IsVersionNewer(string version1, string version2)
        {
            try
            {
                if (string.IsNullOrEmpty(version1) || string.IsNullOrEmpty(version2)) return false;
                
                // Parts compare numerically, so "1.10" is newer than "1.2". A missing part counts
                // as lower than 0, so "1.2.0" is newer than "1.2".
                Version v1 = new Version(version1);
                Version v2 = new Version(version2);
                
                return v1 > v2;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error comparing versions: {version1} vs {version2}", ex);
                return false;
            }
        }

        public string GetVersionInfo()
        {
            try
            {
                var localVersion = GetLocalVersion(out var language);
                var appVersion = GetApplicationVersion();

                return $"Local: {localVersion} | Language: {language} | {appVersion}";
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error getting version info", ex);
                return "Version information unavailable";
            }
        }

        /// <summary>
        /// Lets other code raise OnStatusUpdate. Its values here are either keys such as
        /// "game_ready_to_play" or full English messages.
        /// </summary>
        public void UpdateStatus(string status)
        {
            OnStatusUpdate?.Invoke(status);
        }
    }
}
