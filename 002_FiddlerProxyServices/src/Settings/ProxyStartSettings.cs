/*
 * Settings for the main proxy; UpstreamGateway and its bypass list are read only when
 * ChainToUpstreamGateway is false.
 */
namespace Fiddler.ProxyServices.Settings
{
    public class ProxyStartSettings : ProxyStartSettingsBase
    {
        public bool RegisterAsSystemProxy { get; set; }

        public bool DecryptHttps { get; set; }

        public bool ChainToUpstreamGateway { get; set; }

        public string UpstreamGateway { get; set; }

        public string UpstreamGatewayBypassList { get; set; }

        public string HostsThatBypassFiddler { get; set; }
    }
}
