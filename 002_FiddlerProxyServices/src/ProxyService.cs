/*
 * Runs the main forward proxy through FiddlerApplication.Startup and Shutdown rather than a
 * separate endpoint. CreateProxy turns the settings into FiddlerCore startup settings. When
 * upstream chaining is off, the UpstreamGateway string is parsed per protocol by the static
 * helpers, which all go through GetProtocolProxyListing. Because Startup and Shutdown act on the
 * global oProxy, that reference is set around both calls.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Fiddler.ProxyServices.Interfaces;
using Fiddler.ProxyServices.Settings;
using Telerik.NetworkConnections;
using Fiddler.ProxyServices.FiddlerProxyManager;

namespace Fiddler.ProxyServices
{
    public class ProxyService
        : ProxyServiceBase<ProxyStartSettings>, IProxyService<ProxyStartSettings>
    {
        /// <summary>
        /// Matches a trailing colon and digits, the port at the end of a listing such as host:8080;
        /// group 1 holds the digits.
        /// </summary>
        private static readonly Regex PortRegex = new Regex(@":(\d+)$");

        /// <summary>
        /// The certificate provider is ignored; only the proxy manager is kept.
        /// </summary>
        [Obsolete("Please use ProxyService(IFiddlerProxyManager) constructor!")]
        public ProxyService(ICertificateProvider5 certificateProvider, IFiddlerProxyManager fiddlerProxyManager)
            : base(fiddlerProxyManager)
        {
        }

        public ProxyService(IFiddlerProxyManager fiddlerProxyManager)
            : base(fiddlerProxyManager)
        {
        }

        protected override void ValidateStartConditions(ProxyStartSettings proxyStartSettings)
        {
            base.ValidateStartConditions(proxyStartSettings);

            // HTTPS decryption requires an existing root certificate; without one Start throws
            // before touching the running proxy.
            if (proxyStartSettings.DecryptHttps && !CertMaker.HasRootCertificate())
            {
                throw new ArgumentException("You must generate or load an HTTPS root certificate before you can decrypt HTTPS.", nameof(proxyStartSettings.DecryptHttps));
            }
        }

        protected override Proxy CreateProxy(ProxyStartSettings proxyStartSettings)
        {
            FiddlerCoreStartupSettingsBuilder builder = new FiddlerCoreStartupSettingsBuilder();
            builder.ListenOnPort(proxyStartSettings.ListenPort);
            // Localhost traffic capture is turned on for every start, whatever the settings say.
            builder.CaptureLocalhostTraffic();

            if (proxyStartSettings.DecryptHttps)
            {
                builder.DecryptSSL();
            }

            if (proxyStartSettings.AllowRemoteClients)
            {
                builder.AllowRemoteClients();
            }

            if (proxyStartSettings.RegisterAsSystemProxy)
            {
                builder.RegisterAsSystemProxy();
            }

            // With chaining on, UpstreamGateway and the bypass list are not read here; otherwise
            // explicit upstream settings are built, with the bypass list taken from the
            // fiddler.network.gateway.exceptions preference when set and from
            // UpstreamGatewayBypassList otherwise.
            if (proxyStartSettings.ChainToUpstreamGateway)
            {
                builder.ChainToUpstreamGateway();
            }
            else
            {
                builder.SetUpstreamProxySettingsTo(new ProxySettings(
                    false,
                    false,
                    String.Empty,
                    FiddlerApplication.Prefs.GetStringPref("fiddler.network.gateway.exceptions", proxyStartSettings.UpstreamGatewayBypassList),
                    ProxyService.GetProtocolProxyEnabled("http", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyHost("http", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyPort("http", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyEnabled("https", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyHost("https", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyPort("https", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyEnabled("ftp", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyHost("ftp", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyPort("ftp", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyEnabled("socks", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyHost("socks", proxyStartSettings.UpstreamGateway),
                    ProxyService.GetProtocolProxyPort("socks", proxyStartSettings.UpstreamGateway)));
            }

            FiddlerCoreStartupSettings startupSettings = builder.Build();
            // oProxy is cleared before Startup so that the value read afterwards is the proxy this
            // Startup created and not one left by another service.
            FiddlerApplication.oProxy = null;
            FiddlerApplication.Startup(startupSettings);

            return FiddlerApplication.oProxy;
        }

        protected override void Stop(Proxy proxy)
        {
            // Shutdown acts on the global oProxy, which another service may have changed since, so
            // it is pointed back at this service's proxy first.
            FiddlerApplication.oProxy = proxy;
            FiddlerApplication.Shutdown();
        }

        /// <summary>
        /// True whenever a listing exists for the protocol, including a catch-all entry without
        /// '='; e.g. a gateway of proxy:8080 enables all four protocols.
        /// </summary>
        private static bool GetProtocolProxyEnabled(string protocol, string proxyServerString)
        {
            string proxyServer =
    ProxyService.GetProtocolProxyListing(protocol, proxyServerString);

            if (string.IsNullOrEmpty(proxyServer))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Strips the protocol= prefix and then the trailing port: for https with https=secure:8443
        /// this gives secure:8443 and then secure, while a listing without a port comes back as is.
        /// </summary>
        private static string GetProtocolProxyHost(string protocol, string proxyServerString)
        {
            string proxyServer =
                ProxyService.GetProtocolProxyListing(protocol, proxyServerString);

            if (string.IsNullOrEmpty(proxyServer))
            {
                return null;
            }

            string hostWithPort =
                proxyServer.Replace(protocol + "=", String.Empty);

            string host =
                ProxyService.PortRegex.Replace(hostWithPort, String.Empty);

            return host;
        }

        /// <summary>
        /// A trailing port wins, so https=secure:8443 gives 8443; without one the protocol's
        /// default is used, e.g. socks with a plain proxy entry gives 1080.
        /// </summary>
        private static ushort GetProtocolProxyPort(string protocol, string proxyServerString)
        {
            string proxyServer =
                ProxyService.GetProtocolProxyListing(protocol, proxyServerString);

            if (string.IsNullOrEmpty(proxyServer))
            {
                return 0;
            }

            Match portMatch = ProxyService.PortRegex.Match(proxyServer);
            if (portMatch.Success)
            {
                ushort port;
                // A port that does not fit a ushort, such as 70000, fails TryParse and yields 0.
                UInt16.TryParse(portMatch.Result("$1"), out port);
                return port;
            }

            switch (protocol)
            {
                case "http":
                    return 80;
                case "https":
                    return 443;
                case "ftp":
                    return 21;
                case "socks":
                    return 1080;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Splits on semicolons and spaces, puts entries containing '=' first, and takes the first
        /// that starts with protocol= or, failing that, the first plain entry. For http=a:1;b:2,
        /// http gets http=a:1 and https falls back to b:2; with only http=a:1, https gets null.
        /// Null or whitespace input also gives null.
        /// </summary>
        private static string GetProtocolProxyListing(string protocol, string proxyServerString)
        {
            if (string.IsNullOrWhiteSpace(proxyServerString))
            {
                return null;
            }

            string pslToUse =
                proxyServerString
                    .Split(new char[]{ ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(psl => psl.Trim())
                    .OrderByDescending(psl => psl.Contains('='))
                    .FirstOrDefault(psl => psl.Contains('=') ? psl.StartsWith($"{protocol}=") : true);

            return pslToUse;
        }
    }
}
