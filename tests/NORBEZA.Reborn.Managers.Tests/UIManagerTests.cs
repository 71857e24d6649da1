/*
 * Drives UIManager through one progress and status cycle on a form that is never shown. It checks
 * the stored values and the values reported by the two progress events. It also counts the
 * "message not sent" lines that the WebView2 communication manager's messages leave in
 * launcher.log. Only log text written after the test starts is read, so earlier entries in the
 * shared log do not count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace NORBEZA.Reborn.Managers.Tests
{
    public class UIManagerTests
    {
        /// <summary>
        /// launcher.log lives in the program folder and is shared with other runs, so the test
        /// reads only from a saved offset.
        /// </summary>
        private static readonly string LauncherLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");

        [Fact]
        public void Updates_KeepValuesRaiseEventsAndReachTheCommunicationManager()
        {
            using (var form = new Form())
            {
                var webView = new WebView2 { Name = "webView21" };
                form.Controls.Add(webView);
                form.Controls.Add(new PictureBox { Name = "settingsBTN" });
                form.Controls.Add(new Button { Name = "Close" });
                form.Controls.Add(new Button { Name = "Minimize" });
                // Reading Handle creates the form's window handle without showing the form.
                _ = form.Handle;
                var loggingManager = new LoggingManager();
                var progressEvents = new List<int>();
                var fileProgressEvents = new List<int>();
                // This is the log size before the run, or 0 if there is no log yet; the read later
                // seeks past it.
                long logStart = File.Exists(LauncherLogPath) ? new FileInfo(LauncherLogPath).Length : 0;

                using (var uiManager = new UIManager(loggingManager, form))
                {
                    uiManager.InitializeControls();
                    uiManager.SetWebView2CommunicationManager(new WebView2CommunicationManager(webView, loggingManager));
                    // Method-group handlers collect every value each event reports, in order.
                    uiManager.OnProgressChanged += progressEvents.Add;
                    uiManager.OnCurrentFileProgressChanged += fileProgressEvents.Add;

                    uiManager.UpdateProgress(40);
                    uiManager.UpdateCurrentFileProgress(70);
                    uiManager.UpdateStatus("game_ready_to_play");
                    Assert.Equal(40, uiManager.GetCurrentProgress());
                    Assert.Equal(70, uiManager.GetCurrentFileProgress());
                    Assert.True(uiManager.IsGameReadyToPlay);

                    // SetComplete raises both progress values to 100 and leaves the ready status
                    // in place.
                    uiManager.SetComplete();
                    Assert.Equal(100, uiManager.GetCurrentProgress());
                    Assert.Equal("game_ready_to_play", uiManager.CurrentStatus);
                    Assert.True(uiManager.IsGameReadyToPlay);

                    uiManager.ResetProgress();
                    Assert.Equal(0, uiManager.GetCurrentFileProgress());
                    Assert.Equal("", uiManager.GetCurrentStatus());
                    // Pumps any queued window messages before the manager is disposed.
                    Application.DoEvents();
                }

                // Each list holds the explicit update, then 100 from SetComplete, then 0 from
                // ResetProgress.
                Assert.Equal(new[] { 40, 100, 0 }, progressEvents);
                Assert.Equal(new[] { 70, 100, 0 }, fileProgressEvents);
                string log;
                // FileShare.ReadWrite lets the log be opened while the logging side may still have
                // it open for writing.
                using (var stream = new FileStream(LauncherLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    stream.Seek(logStart, SeekOrigin.Begin);
                    log = reader.ReadToEnd();
                }
                string[] notSent = log.Split('\n').Where(line => line.Contains("message not sent")).ToArray();
                // Nine is the total number of unsent messages across all calls, so one extra or
                // missing send changes the count.
                Assert.Equal(9, notSent.Length);
                // The progress message for 40 carries currentProgress 0 because
                // UpdateCurrentFileProgress(70) had not run yet.
                Assert.Contains(notSent, line => line.Contains("{\"type\":\"progress\",\"completeProgress\":40,\"currentProgress\":0,"));
                // UpdateStatus was called once, yet two ready-status messages are expected, so a
                // later step in the cycle sends it again.
                Assert.Equal(2, notSent.Count(line => line.Contains("{\"type\":\"status\",\"status\":\"game_ready_to_play\"}")));
            }
        }
    }
}
