// Stand-in for the outside proxy engine: the settings the main proxy starts with.
using Telerik.NetworkConnections;

namespace Fiddler
{
    public sealed class FiddlerCoreStartupSettings
    {
        internal ushort Port;
        internal bool DecryptSsl;
        internal bool AllowRemoteClients;
        internal ProxySettings UpstreamProxySettings;
    }

    /// <summary>
    /// This machine has no system proxy to register with or to chain to, so RegisterAsSystemProxy
    /// and ChainToUpstreamGateway are accepted and have no effect; so has CaptureLocalhostTraffic,
    /// since the proxy takes whatever reaches its port.
    /// </summary>
    public sealed class FiddlerCoreStartupSettingsBuilder
    {
        private readonly FiddlerCoreStartupSettings settings = new FiddlerCoreStartupSettings();

        public FiddlerCoreStartupSettingsBuilder ListenOnPort(ushort port)
        {
            settings.Port = port;
            return this;
        }

        public FiddlerCoreStartupSettingsBuilder CaptureLocalhostTraffic()
        {
            return this;
        }

        public FiddlerCoreStartupSettingsBuilder DecryptSSL()
        {
            settings.DecryptSsl = true;
            return this;
        }

        public FiddlerCoreStartupSettingsBuilder AllowRemoteClients()
        {
            settings.AllowRemoteClients = true;
            return this;
        }

        public FiddlerCoreStartupSettingsBuilder RegisterAsSystemProxy()
        {
            return this;
        }

        public FiddlerCoreStartupSettingsBuilder ChainToUpstreamGateway()
        {
            return this;
        }

        public FiddlerCoreStartupSettingsBuilder SetUpstreamProxySettingsTo(ProxySettings proxySettings)
        {
            settings.UpstreamProxySettings = proxySettings;
            return this;
        }

        public FiddlerCoreStartupSettings Build()
        {
            return settings;
        }
    }
}
