/*
 * Holds the launcher's progress, status and run state for the main form, and forwards progress and
 * status changes to the embedded web page. Callers build it with a logger and the form, then may
 * attach a communication manager; until one is attached, updates are only stored and raised as
 * events. UpdateProgress and UpdateCurrentFileProgress each store one of two percentages and then
 * send both together, so the page always receives the pair plus the latest status. Sends to the
 * page are queued onto the form's UI thread with BeginInvoke and are skipped after disposal or
 * before the form has a window handle. Error and info dialogs run synchronously through Invoke.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// UI 업데이트를 담당하는 클래스
    /// </summary>
    public class UIManager : IDisposable
    {
        private readonly LoggingManager _loggingManager;
        /// <summary>
        /// Owner form used to find controls by name, to marshal work onto its UI thread and as the
        /// parent of message boxes.
        /// </summary>
        private readonly Form _mainForm;
        /// <summary>
        /// Stays null until SetWebView2CommunicationManager is called; every path that talks to the
        /// page checks it first.
        /// </summary>
        private WebView2CommunicationManager _webView2CommunicationManager;
        
        /// <summary>
        /// Once set by Dispose, SendProgressUpdateToWeb and SendStatusUpdateToWeb return without
        /// sending.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Overall percentage, paired with the current-file percentage in every progress send.
        /// </summary>
        private int _internalCompleteProgress = 0;
        /// <summary>
        /// Current-file percentage, sent alongside the overall value so the page can show both bars
        /// from one message.
        /// </summary>
        private int _internalCurrentProgress = 0;
        /// <summary>
        /// Holds the last status key; the payload of each progress send reads it as well.
        /// </summary>
        private string _internalStatus = "";
        
        private string _internalLauncherVersion = "";
        
        /// <summary>
        /// These controls are filled in by InitializeControls and stay null if no control with the
        /// expected name and type exists.
        /// </summary>
        private WebView2 _webView;
        private PictureBox _settingsButton;
        private Button _closeButton;
        private Button _minimizeButton;
        
        /// <summary>
        /// Plain flags, read back through IsDownloading and IsGameRunning; setting the download
        /// flag raises no event.
        /// </summary>
        private bool _isDownloading = false;
        private bool _isGameRunning = false;
        
        // UI 업데이트 콜백
        public event Action<bool> OnGameStateChanged;
        public event Action<int> OnProgressChanged;
        public event Action<int> OnCurrentFileProgressChanged;
        
        public UIManager(LoggingManager loggingManager, Form mainForm)
        {
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
            _mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));
        }
        
        /// <summary>
        /// WebView2CommunicationManager 설정
        /// </summary>
        /// <param name="webView2CommunicationManager">WebView2 통신 관리자</param>
        public void SetWebView2CommunicationManager(WebView2CommunicationManager webView2CommunicationManager)
        {
            _webView2CommunicationManager = webView2CommunicationManager;
        }
        
        /// <summary>
        /// UI 컨트롤들 초기화
        /// </summary>
        public void InitializeControls()
        {
            try
            {
                // WebView 컨트롤 찾기
                var webViewControls = _mainForm.Controls.Find("webView21", true);
                // Find with searchAllChildren true also searches nested containers and the first
                // match wins; the "as" cast yields null for a control of another type, so a
                // missing or mistyped control leaves the field null instead of throwing.
                _webView = webViewControls.Length > 0 ? webViewControls[0] as WebView2 : null;
                
                // 버튼 컨트롤들 찾기
                var settingsControls = _mainForm.Controls.Find("settingsBTN", true);
                _settingsButton = settingsControls.Length > 0 ? settingsControls[0] as PictureBox : null;
                
                var closeControls = _mainForm.Controls.Find("Close", true);
                _closeButton = closeControls.Length > 0 ? closeControls[0] as Button : null;
                
                var minimizeControls = _mainForm.Controls.Find("Minimize", true);
                _minimizeButton = minimizeControls.Length > 0 ? minimizeControls[0] as Button : null;
            }
            catch (Exception ex)
            {
                _loggingManager.LogError("Error initializing UI controls", ex);
                // Rethrown after logging so the caller learns that setup failed.
                throw;
            }
        }
        
        /// <summary>
        /// 진행률 업데이트
        /// </summary>
        public void UpdateProgress(int progress)
        {
            try
            {
                // Stored before sending so a later UpdateCurrentFileProgress pairs its value with
                // this total; for example UpdateProgress(40) followed by
                // UpdateCurrentFileProgress(75) sends (40, 75).
                _internalCompleteProgress = progress;
                // Handlers run on the calling thread, before the page update is queued.
                OnProgressChanged?.Invoke(progress);
                
                // 웹 페이지에 진행률 업데이트 전송
                SendProgressUpdateToWeb(progress, _internalCurrentProgress);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error updating progress: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// 현재 파일 진행률 업데이트
        /// </summary>
        public void UpdateCurrentFileProgress(int progress)
        {
            try
            {
                // Stored before sending so a later UpdateProgress call pairs the new overall value
                // with this file value.
                _internalCurrentProgress = progress;
                OnCurrentFileProgressChanged?.Invoke(progress);
                
                // 웹 페이지에 현재 파일 진행률 업데이트 전송
                SendProgressUpdateToWeb(_internalCompleteProgress, progress);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error updating current file progress: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// 상태 업데이트
        /// </summary>
        public void UpdateStatus(string status)
        {
            try
            {
                // A null status is kept as an empty string so CurrentStatus never returns null,
                // while the argument itself is what gets sent to the page.
                _internalStatus = status ?? string.Empty;
                
                // 웹 페이지에 상태 업데이트 전송
                SendStatusUpdateToWeb(status);
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error updating status: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Returns the same field as GetCurrentStatus.
        /// </summary>
        public string CurrentStatus => _internalStatus;
        
        /// <summary>
        /// Ready 상태인지 확인 (Ready to Launch 버튼 표시 조건)
        /// </summary>
        public bool IsGameReadyToPlay =>
            _internalStatus == "game_ready_to_play" || 
            _internalStatus == "all_files_up_to_date";
        
        /// <summary>
        /// 패치 버전 업데이트
        /// </summary>
        public void UpdatePatchVersion(string versionInfo)
        {
            // 패치 버전 표시는 HTML 상태 메시지에 통합됨
        }
        
        /// <summary>
        /// 런처 버전 업데이트
        /// </summary>
        public void UpdateLauncherVersion(string version)
        {
            try
            {
                // Stored only here, with null turned into an empty string.
                _internalLauncherVersion = version ?? string.Empty;
                
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error updating launcher version: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// 게임 실행 상태 설정
        /// </summary>
        public void SetGameRunning(bool isRunning)
        {
            // The flag is set before the event is raised, so handlers that call IsGameRunning see
            // the new value.
            _isGameRunning = isRunning;
            OnGameStateChanged?.Invoke(isRunning);
        }
        
        /// <summary>
        /// 진행률 초기화
        /// </summary>
        public void ResetProgress()
        {
            // Each call below sends its own update, so the page receives (0, 0) twice and then an
            // empty status, and IsGameReadyToPlay becomes false.
            _internalCompleteProgress = 0;
            _internalCurrentProgress = 0;
            UpdateProgress(0);
            UpdateCurrentFileProgress(0);
            UpdateStatus("");
        }
        
        /// <summary>
        /// 완료 상태 설정
        /// </summary>
        public void SetComplete()
        {
            // Sends (100, previous file value), then (100, 100), then the ready status, after
            // which IsGameReadyToPlay is true.
            UpdateProgress(100);
            UpdateCurrentFileProgress(100);
            UpdateStatus("game_ready_to_play");
        }
        
        /// <summary>
        /// 에러 메시지 표시
        /// </summary>
        public void ShowError(string message, string title = "Error")
        {
            // Invoke blocks the calling thread until the user closes the dialog; on the UI thread
            // it runs directly.
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                try
                {
                    MessageBox.Show(_mainForm, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    _loggingManager.LogError($"Error showing error dialog: {ex.Message}", ex);
                }
            }));
        }
        
        /// <summary>
        /// 경고 메시지 표시
        /// </summary>
        public void ShowWarning(string messageKey, string titleKey = "Warning")
        {
            try
            {
                // With no communication manager the warning keys are only written to the log.
                if (_webView2CommunicationManager != null)
                {
                    // WebView2는 UI 스레드에서만 접근 가능
                    if (_mainForm.InvokeRequired)
                    {
                        // From a background thread the send is queued without waiting, so this
                        // method returns before the page shows the warning.
                        _mainForm.BeginInvoke(new MethodInvoker(() =>
                        {
                            _webView2CommunicationManager.SendWarning(messageKey, titleKey);
                        }));
                    }
                    else
                    {
                        _webView2CommunicationManager.SendWarning(messageKey, titleKey);
                    }
                }
                else
                {
                    _loggingManager.LogWarning($"Warning (WebView2 unavailable): {titleKey}: {messageKey}");
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error showing warning: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// 다운로드 진행 중 설정
        /// </summary>
        public void SetDownloading(bool isDownloading)
        {
            _isDownloading = isDownloading;
        }
        
        /// <summary>
        /// 정보 메시지 표시
        /// </summary>
        public void ShowInfo(string message, string title = "Information")
        {
            // Like ShowError, this blocks the caller until the dialog is closed.
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                try
                {
                    MessageBox.Show(_mainForm, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    _loggingManager.LogError($"Error showing info dialog: {ex.Message}", ex);
                }
            }));
        }
        
        /// <summary>
        /// 현재 진행률 가져오기
        /// </summary>
        public int GetCurrentProgress()
        {
            return _internalCompleteProgress;
        }
        
        /// <summary>
        /// 현재 파일 진행률 가져오기
        /// </summary>
        public int GetCurrentFileProgress()
        {
            return _internalCurrentProgress;
        }
        
        /// <summary>
        /// 현재 상태 가져오기
        /// </summary>
        public string GetCurrentStatus()
        {
            return _internalStatus;
        }
        
        /// <summary>
        /// 다운로드 중인지 확인
        /// </summary>
        public bool IsDownloading()
        {
            return _isDownloading;
        }
        
        /// <summary>
        /// 게임 실행 중인지 확인
        /// </summary>
        public bool IsGameRunning()
        {
            return _isGameRunning;
        }
        
        /// <summary>
        /// 웹뷰 URL 업데이트
        /// </summary>
        public void UpdateWebView(string url)
        {
            // Does nothing if InitializeControls has not run or found no web view control.
            if (_webView == null) return;
            
            _mainForm.Invoke(new MethodInvoker(() =>
            {
                try
                {
                    // An empty or null URL is ignored; a malformed one makes the Uri constructor
                    // throw, which is caught and logged.
                    if (!string.IsNullOrEmpty(url))
                    {
                        _webView.Source = new Uri(url);
                    }
                }
                catch (Exception ex)
                {
                    _loggingManager.LogError($"Error updating web view: {ex.Message}", ex);
                }
            }));
        }
        
        /// <summary>
        /// 웹뷰에서 현재 URL 가져오기
        /// </summary>
        public string GetWebViewSource()
        {
            // Yields an empty string when there is no view or it has no source yet.
            return _webView?.Source?.ToString() ?? string.Empty;
        }
        
        /// <summary>
        /// 웹 페이지에 진행률 업데이트 전송
        /// </summary>
        private void SendProgressUpdateToWeb(int completeProgress, int currentProgress)
        {
            try
            {
                // BeginInvoke needs the form's window handle, so updates made before the form is
                // shown or after disposal are dropped without logging.
                if (_disposed || !_mainForm.IsHandleCreated) return;
                
                // WebView2 통신 매니저가 있으면 이를 사용
                if (_webView2CommunicationManager != null)
                {
                    // Queued instead of run inline, so the caller never waits for the page and
                    // calls made from the UI thread run after the current message finishes.
                    _mainForm.BeginInvoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            // _internalStatus is read when the queued delegate runs, not when it
                            // is queued, so a progress message may already carry a status set
                            // after the progress call.
                            _webView2CommunicationManager.SendProgressUpdate(completeProgress, currentProgress, _internalStatus);
                        }
                        catch (Exception ex)
                        {
                            _loggingManager.LogError($"Error sending progress update to web (UI thread): {ex.Message}");
                        }
                    }));
                    return;
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error sending progress update to web: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 웹 페이지에 상태 업데이트 전송
        /// </summary>
        private void SendStatusUpdateToWeb(string status)
        {
            try
            {
                // Same guard as for progress sends: without a handle or after disposal the status
                // is only kept locally.
                if (_disposed || !_mainForm.IsHandleCreated) return;

                // WebView2 통신 매니저가 있으면 이를 사용
                if (_webView2CommunicationManager != null)
                {
                    _mainForm.BeginInvoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            // The captured status argument is sent, so a null passed to
                            // UpdateStatus reaches this call as null.
                            _webView2CommunicationManager.SendStatusUpdate(status);
                        }
                        catch (Exception ex)
                        {
                            _loggingManager.LogError($"Error sending status update to web (UI thread): {ex.Message}");
                        }
                    }));
                    return;
                }
            }
            catch (Exception ex)
            {
                _loggingManager.LogError($"Error sending status update to web: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Dispose 패턴 구현
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime that no finalizer call is needed for this object.
            GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Setting this flag is the only effect of disposal; it stops later sends to the
                // page.
                _disposed = true;
            }
        }
    }
}
