/*
 * HostPort is the port to which requests received on ListenPort are forwarded.
 */
namespace Fiddler.ProxyServices.Settings
{
    public class HttpReverseProxyStartSettings : ProxyStartSettingsBase
    {
        public ushort HostPort { get; set; }
    }
}
