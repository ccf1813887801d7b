/*
 * Runs a reverse proxy endpoint that forwards each request received on its listen port to
 * HostPort, using a handler on the global BeforeRequest event. CreateProxy opens the endpoint
 * through CreateReverseProxy, which subclasses override to open other kinds of endpoint, records
 * both ports and subscribes. Stop unsubscribes and disposes the endpoint.
 */
using System;
using Fiddler.ProxyServices.Interfaces;
using Fiddler.ProxyServices.Settings;
using Fiddler.ProxyServices.FiddlerProxyManager;

namespace Fiddler.ProxyServices
{
    public class HttpReverseProxyService<TSettings>
        : ProxyServiceBase<TSettings>, IProxyService<TSettings>
        where TSettings : HttpReverseProxyStartSettings
    {
        private ushort listenPort;
        private ushort hostPort;

        public HttpReverseProxyService(IFiddlerProxyManager fiddlerProxyManager)
            : base(fiddlerProxyManager)
        {
        }

        protected override Proxy CreateProxy(TSettings proxyStartSettings)
        {
            Proxy proxy = CreateReverseProxy(proxyStartSettings);

            if (proxy == null)
            {
                throw new InvalidOperationException($"Failed to create reverse proxy on port {proxyStartSettings.ListenPort}.");
            }

            // The port reported by the endpoint is stored, not the requested one; Start also
            // copies it back into the settings.
            this.listenPort = (ushort)proxy.ListenPort;
            this.hostPort = proxyStartSettings.HostPort;
            FiddlerApplication.BeforeRequest += OnBeforeRequest;
            return proxy;
        }

        protected virtual Proxy CreateReverseProxy(TSettings proxyStartSettings)
        {
            return FiddlerApplication.CreateProxyEndpoint((int)proxyStartSettings.ListenPort, proxyStartSettings.AllowRemoteClients, string.Empty);
        }

        protected override void Stop(Proxy proxy)
        {
            FiddlerApplication.BeforeRequest -= OnBeforeRequest;
            proxy.Dispose();
        }

        private void OnBeforeRequest(Session session)
        {
            // The handler sees every session in the application, so only sessions accepted on this
            // endpoint's port are changed; e.g. with listen port 8080 and HostPort 5000, a request
            // arriving on 8080 goes on to port 5000 of the same host.
            if (session.oRequest.pipeClient.LocalPort == this.listenPort)
            {
                session.port = this.hostPort;
            }
        }
    }
}
