/*
 * Holds the one proxy a service runs and handles its lifecycle, leaving creation and shutdown to
 * subclasses through CreateProxy and Stop(Proxy). Start validates, replaces a proxy that is no
 * longer listening and registers the new one with the shared manager. Stop unregisters it, shuts
 * it down and lets the manager repoint the global oProxy.
 */
using System;
using Fiddler.ProxyServices.Settings;
using Fiddler.ProxyServices.Interfaces;
using Fiddler.ProxyServices.FiddlerProxyManager;

namespace Fiddler.ProxyServices
{
    public abstract class ProxyServiceBase<TSettings>
        : IProxyService<TSettings>
        where TSettings : ProxyStartSettingsBase
    {
        private readonly IFiddlerProxyManager fiddlerProxyManager;
        private Proxy proxy;

        protected abstract Proxy CreateProxy(TSettings proxyStartSettings);

        protected abstract void Stop(Proxy proxy);

        public ProxyServiceBase(IFiddlerProxyManager fiddlerProxyManager)
        {
            this.fiddlerProxyManager = fiddlerProxyManager;
        }

        public bool IsListening
        {
            get
            {
                // With no proxy yet, or after Stop, the service reports that it is not listening.
                if (this.proxy == null)
                {
                    return false;
                }

                return this.proxy.IsListening;
            }
        }

        public void Start(TSettings proxyStartSettings)
        {
            this.ValidateStartConditions(proxyStartSettings);
            // Start is a no-op while listening; a stopped but non-null proxy is removed from the
            // manager and disposed before being replaced.
            if (!this.IsListening)
            {
                // On the first Start proxy is null: the shown manager finds nothing to remove, and
                // the ?. skips Dispose.
                this.fiddlerProxyManager.Remove(this.proxy);
                this.proxy?.Dispose();
                this.proxy = this.CreateProxy(proxyStartSettings);
                this.fiddlerProxyManager.Add(this.proxy);
                // Writes the port the new proxy actually listens on back into the caller's
                // settings object.
                proxyStartSettings.ListenPort = (ushort)this.proxy.ListenPort;
            }
        }

        protected virtual void ValidateStartConditions(TSettings proxyStartSettings)
        {
            if (proxyStartSettings == null)
            {
                throw new ArgumentNullException(nameof(proxyStartSettings), $"{nameof(proxyStartSettings)} cannot be null.");
            }
        }

        public void Stop()
        {
            if (this.IsListening)
            {
                // The proxy leaves the manager before it is stopped, so EnsureWorkingProxyIfAny
                // cannot select it again; a proxy that stopped listening by itself is left for the
                // next Start to dispose.
                this.fiddlerProxyManager.Remove(this.proxy);
                this.Stop(this.proxy);
                this.fiddlerProxyManager.EnsureWorkingProxyIfAny();
                this.proxy = null;
            }
        }
    }
}
