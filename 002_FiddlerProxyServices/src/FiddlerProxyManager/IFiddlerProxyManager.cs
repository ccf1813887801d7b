namespace Fiddler.ProxyServices.FiddlerProxyManager
{
    // Manages the FiddlerApplication.oProxy reference
    public interface IFiddlerProxyManager
    {
        /// <summary>
        /// Add makes the given proxy the global oProxy.
        /// </summary>
        void Add(Proxy proxy);

        void Remove(Proxy proxy);

        // Fiddler registers the "last" proxy, so we need to set the
        // FiddlerApplication.oProxy to a working Proxy, so that on
        // FiddlerApplication.Shutdown we don't get a NullReferenceException
        void EnsureWorkingProxyIfAny();
    }
}
