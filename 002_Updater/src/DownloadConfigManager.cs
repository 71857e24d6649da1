using System;

namespace Updater
{
    public static class DownloadConfigManager
    {
        private const String DOWNLOAD_BASE_URL = "https://download.gameupdates.example";
        private const String UPDATER_UPDATE_FILE = "TorreLio_Launcher.zip";

        public static string GetUpdaterUpdateUrl()
        {
            return DOWNLOAD_BASE_URL + "/launcher/" + UPDATER_UPDATE_FILE;
        }
    }
}
