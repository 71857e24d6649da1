using System;
using System.IO;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Finds the bundled OpenSSL curl.exe beside the program, once, and says through
    /// <see cref="OnLog"/> where it is or that it is missing.
    /// </summary>
    public static class CurlBootstrap
    {
        private const string CurlFileName = "curl.exe";
        private static readonly Lazy<string> _curlPath = new Lazy<string>(LocateCurl);

        public static Action<string> OnLog;

        /// <summary>
        /// The full path of the bundled curl, or null when it is not there.
        /// </summary>
        public static string CurlPath => _curlPath.Value;

        private static string LocateCurl()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CurlFileName);
            if (File.Exists(path))
            {
                OnLog?.Invoke("Bundled OpenSSL curl found: " + path);
                return path;
            }

            OnLog?.Invoke("Bundled OpenSSL curl missing: " + path);
            return null;
        }
    }
}
