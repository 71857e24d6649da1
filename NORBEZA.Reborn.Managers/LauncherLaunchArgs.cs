using System;
using System.Linq;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Download mode flags read once from the process's command line, in any case:
    /// -UseOpenSslCurl forces the bundled OpenSSL curl, -PreferOpenSslCurl tries it first.
    /// </summary>
    public static class LauncherLaunchArgs
    {
        public static bool UseOpenSslCurl { get; } = HasFlag("-UseOpenSslCurl");

        public static bool PreferOpenSslCurl { get; } = HasFlag("-PreferOpenSslCurl");

        /// <summary>
        /// The mode for the log: forced, preferred, or only as a fallback.
        /// </summary>
        public static string ModeLabel =>
            UseOpenSslCurl ? "forced (-UseOpenSslCurl)"
            : PreferOpenSslCurl ? "preferred (-PreferOpenSslCurl)"
            : "fallback only";

        private static bool HasFlag(string flag)
        {
            return Environment.GetCommandLineArgs().Skip(1)
                .Any(arg => string.Equals(arg.Trim('"'), flag, StringComparison.OrdinalIgnoreCase));
        }
    }
}
