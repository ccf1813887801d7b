/*
 * Keeps the proxies started by the proxy services in start order and points the single global
 * FiddlerApplication.oProxy at one of them.
 */
using System.Linq;
using System.Collections.Generic;

namespace Fiddler.ProxyServices.FiddlerProxyManager
{
    public class FiddlerProxyManager : IFiddlerProxyManager
    {
        private List<Proxy> proxies;

        public FiddlerProxyManager()
        {
            this.proxies = new List<Proxy>();
        }

        public void Add(Proxy proxy)
        {
            FiddlerApplication.oProxy = proxy;
            this.proxies.Add(proxy);
        }

        public void EnsureWorkingProxyIfAny()
        {
            // Points oProxy at the earliest remaining proxy, or at null when the list is empty,
            // once the current one has been removed.
            FiddlerApplication.oProxy = this.proxies.FirstOrDefault();
        }

        public void Remove(Proxy proxy)
        {
            this.proxies.Remove(proxy);
        }
    }
}
