/*
 * Start replaces ListenPort with the port the proxy actually listens on.
 */
namespace Fiddler.ProxyServices.Settings
{
    public abstract class ProxyStartSettingsBase
    {
        public ushort ListenPort { get; set; }

        public bool AllowRemoteClients { get; set; }
    }
}
