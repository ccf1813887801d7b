/*
 * Contract to start a proxy with TSettings, stop it, and report whether it is listening.
 */
using Fiddler.ProxyServices.Settings;

namespace Fiddler.ProxyServices.Interfaces
{
    public interface IProxyService<in TSettings> where TSettings : ProxyStartSettingsBase
    {
        bool IsListening { get; }

        void Start(TSettings proxyStartSettings);

        void Stop();
    }
}
