/*
 * Builds a Chromium argument string from fixed flags, appending a host-resolver argument from
 * DnsOverHttpsResolver after a space when that call returns non-blank text.
 */
namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Additional Chromium/WebView2 browser arguments.
    /// </summary>
    internal static class WebView2BrowserArgs
    {
        private const string BaseBrowserArguments =
            "--disable-quic --disable-features=AsyncDns,UseDnsHttpsSvcb,HttpsUpgrades";

        public static string GetAdditionalBrowserArguments()
        {
            var hostResolverArg = DnsOverHttpsResolver.BuildHostResolverRulesArgument();
            if (string.IsNullOrWhiteSpace(hostResolverArg))
            {
                return BaseBrowserArguments;
            }

            return BaseBrowserArguments + " " + hostResolverArg;
        }

        /// <summary>
        /// Rebuilt on every read, so each caller gets the resolver's current output.
        /// </summary>
        public static string AdditionalBrowserArguments => GetAdditionalBrowserArguments();
    }
}
