// Stand-in for the outside proxy engine: the upstream gateways a proxy sends its traffic through.
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Telerik.NetworkConnections
{
    public sealed class ProxySettings
    {
        private readonly Regex[] bypass;
        private readonly (bool Enabled, string Host, ushort Port) http;
        private readonly (bool Enabled, string Host, ushort Port) https;

        /// <summary>
        /// The automatic-configuration, ftp and socks arguments are kept out of use: the proxy
        /// forwards only HTTP requests and CONNECT tunnels.
        /// </summary>
        public ProxySettings(
            bool autoDetect, bool useAutoConfigScript, string autoConfigScriptUrl, string bypassList,
            bool httpEnabled, string httpHost, ushort httpPort,
            bool httpsEnabled, string httpsHost, ushort httpsPort,
            bool ftpEnabled, string ftpHost, ushort ftpPort,
            bool socksEnabled, string socksHost, ushort socksPort)
        {
            http = (httpEnabled, httpHost, httpPort);
            https = (httpsEnabled, httpsHost, httpsPort);
            // Entries such as "*.example.test;localhost" are host patterns where '*' stands for any text.
            bypass = (bypassList ?? string.Empty)
                .Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => new Regex("^" + Regex.Escape(entry.Trim()).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase))
                .ToArray();
        }

        /// <summary>
        /// The gateway for a plain request (secure false) or a CONNECT tunnel (secure true) to the
        /// host, or null to go direct.
        /// </summary>
        internal (string Host, int Port)? GatewayFor(string host, bool secure)
        {
            var gateway = secure ? https : http;
            if (!gateway.Enabled || string.IsNullOrEmpty(gateway.Host) || bypass.Any(pattern => pattern.IsMatch(host)))
            {
                return null;
            }

            return (gateway.Host, gateway.Port);
        }
    }
}
