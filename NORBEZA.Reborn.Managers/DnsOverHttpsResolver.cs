using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Resolves host names through DNS-over-HTTPS resolvers (their JSON API, A records) when the
    /// system resolver fails, and keeps what it resolved so that the embedded Chromium can be told
    /// the same addresses.
    /// </summary>
    public static class DnsOverHttpsResolver
    {
        private const int ResolverTimeoutMs = 5000;
        private const int ARecordType = 1;
        private static readonly ConcurrentDictionary<string, IPAddress> _resolvedHosts =
            new ConcurrentDictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);

        public static Action<string> OnLog;

        /// <summary>
        /// The JSON API endpoints asked in order; each is called as {url}?name={host}&amp;type=A.
        /// Addresses rather than names, since the system resolver is what failed.
        /// </summary>
        public static string[] ResolverUrls { get; set; } =
        {
            "https://1.1.1.1/dns-query",
            "https://8.8.8.8/resolve",
        };

        /// <summary>
        /// A host resolved before is answered from what was kept.
        /// </summary>
        public static bool TryResolveIpv4(string host, out IPAddress address)
        {
            if (_resolvedHosts.TryGetValue(host, out address))
                return true;

            foreach (string resolverUrl in ResolverUrls ?? new string[0])
            {
                try
                {
                    address = QueryResolver(resolverUrl, host);
                    if (address != null)
                    {
                        _resolvedHosts[host] = address;
                        OnLog?.Invoke($"DNS-over-HTTPS resolved {host} to {address} via {resolverUrl}");
                        return true;
                    }

                    OnLog?.Invoke($"DNS-over-HTTPS resolver {resolverUrl} has no A record for {host}");
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke($"DNS-over-HTTPS resolver {resolverUrl} failed for {host}: {ex.Message}");
                }
            }

            address = null;
            return false;
        }

        /// <summary>
        /// Chromium's --host-resolver-rules argument mapping each resolved host to its address,
        /// or an empty string when none was resolved.
        /// </summary>
        public static string BuildHostResolverRulesArgument()
        {
            var rules = _resolvedHosts.Select(entry => $"MAP {entry.Key} {entry.Value}").ToList();
            return rules.Count == 0 ? string.Empty : "--host-resolver-rules=\"" + string.Join(",", rules) + "\"";
        }

        private static IPAddress QueryResolver(string resolverUrl, string host)
        {
            var request = (HttpWebRequest)WebRequest.Create(resolverUrl + "?name=" + Uri.EscapeDataString(host) + "&type=A");
            request.Accept = "application/dns-json";
            request.Timeout = ResolverTimeoutMs;
            request.ReadWriteTimeout = ResolverTimeoutMs;

            string json;
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                json = reader.ReadToEnd();
            }

            var answers = new JavaScriptSerializer().Deserialize<DohResponse>(json)?.Answer ?? new List<DohAnswer>();
            foreach (DohAnswer answer in answers.Where(a => a.Type == ARecordType))
            {
                if (IPAddress.TryParse(answer.Data, out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetwork)
                    return ip;
            }

            return null;
        }

        private class DohResponse
        {
            public List<DohAnswer> Answer { get; set; }
        }

        private class DohAnswer
        {
            public int Type { get; set; }
            public string Data { get; set; }
        }
    }
}
