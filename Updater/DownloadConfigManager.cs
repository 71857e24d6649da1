using System;
using System.Configuration;

namespace Updater
{
    public static class DownloadConfigManager
    {
        private const String DOWNLOAD_BASE_URL = "https://download.gameupdates.example";
        private const String UPDATER_UPDATE_FILE = "TorreLio_Launcher.zip";

        public static string GetUpdaterUpdateUrl()
        {
            // The appSettings key DownloadBaseUrl points the Updater at another server; empty or
            // absent keeps the built-in base.
            String baseUrl = ConfigurationManager.AppSettings["DownloadBaseUrl"];
            if (String.IsNullOrWhiteSpace(baseUrl))
                baseUrl = DOWNLOAD_BASE_URL;
            return baseUrl.TrimEnd('/') + "/launcher/" + UPDATER_UPDATE_FILE;
        }
    }
}
