using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Posts the launcher's progress, status and warnings to the launcher page as JSON web
    /// messages (CoreWebView2.PostWebMessageAsJson). Call it on the WebView2's UI thread.
    /// </summary>
    public class WebView2CommunicationManager
    {
        private readonly WebView2 _webView;
        private readonly LoggingManager _loggingManager;

        public WebView2CommunicationManager(WebView2 webView, LoggingManager loggingManager)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            _loggingManager = loggingManager ?? throw new ArgumentNullException(nameof(loggingManager));
        }

        public void SendProgressUpdate(int completeProgress, int currentProgress, string status)
        {
            PostMessage(new Dictionary<string, object>
            {
                ["type"] = "progress",
                ["completeProgress"] = completeProgress,
                ["currentProgress"] = currentProgress,
                ["status"] = status,
            });
        }

        public void SendStatusUpdate(string status)
        {
            PostMessage(new Dictionary<string, object>
            {
                ["type"] = "status",
                ["status"] = status,
            });
        }

        public void SendWarning(string messageKey, string titleKey)
        {
            PostMessage(new Dictionary<string, object>
            {
                ["type"] = "warning",
                ["messageKey"] = messageKey,
                ["titleKey"] = titleKey,
            });
        }

        /// <summary>
        /// While the page's browser is not up, the message is logged as not sent and dropped.
        /// </summary>
        private void PostMessage(Dictionary<string, object> message)
        {
            string json = new JavaScriptSerializer().Serialize(message);
            if (_webView.IsDisposed || _webView.CoreWebView2 == null)
            {
                _loggingManager.LogWarning("WebView2 not ready; message not sent: " + json);
                return;
            }

            _webView.CoreWebView2.PostWebMessageAsJson(json);
        }
    }
}
