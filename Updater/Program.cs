/*
 * Sets process-wide HTTP defaults, tries the WebView2 loader setup while ignoring any failure, and
 * runs the Updater form on the single-threaded apartment thread that Windows Forms needs.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace Updater
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Requesting TLS 1.2 and 1.3 together can throw where 1.3 is unknown; in that case TLS
            // 1.2 alone is set.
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

            try
            {
                WebView2LoaderBootstrap.EnsureLoaderAvailable();
            }
            catch
            {
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Updater());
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
    }
}
