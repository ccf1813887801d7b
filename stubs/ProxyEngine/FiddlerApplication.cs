// Stand-in for the outside proxy engine: its entry points, events and preferences.
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Fiddler
{
    public delegate void SessionStateHandler(Session session);

    public static class FiddlerApplication
    {
        public static Proxy oProxy;

        public static readonly Preferences Prefs = new Preferences();

        /// <summary>
        /// Raised for every request before it is sent on; a handler may change the session's port.
        /// </summary>
        public static event SessionStateHandler BeforeRequest;

        public static void Startup(FiddlerCoreStartupSettings settings)
        {
            oProxy = new Proxy(settings.Port, settings.AllowRemoteClients, null, settings.DecryptSsl, settings.UpstreamProxySettings);
        }

        public static void Shutdown()
        {
            oProxy?.Dispose();
        }

        /// <summary>
        /// A plain HTTP endpoint for an empty hostname, else an HTTPS endpoint whose certificate for
        /// the hostname is signed by the root certificate.
        /// </summary>
        public static Proxy CreateProxyEndpoint(int port, bool allowRemote, string hostname)
        {
            X509Certificate2 certificate = string.IsNullOrEmpty(hostname) ? null : CertMaker.CertificateFor(hostname);
            return new Proxy(port, allowRemote, certificate, false, null);
        }

        public static Proxy CreateProxyEndpoint(int port, bool allowRemote, X509Certificate2 certificate)
        {
            return new Proxy(port, allowRemote, certificate, false, null);
        }

        internal static void RaiseBeforeRequest(Session session)
        {
            BeforeRequest?.Invoke(session);
        }
    }

    public sealed class Preferences
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string GetStringPref(string name, string defaultValue)
        {
            lock (values)
            {
                return values.TryGetValue(name, out string value) ? value : defaultValue;
            }
        }
    }

    public sealed class ClientPipe
    {
        internal ClientPipe(int localPort)
        {
            LocalPort = localPort;
        }

        /// <summary>
        /// The local port the client connected to.
        /// </summary>
        public int LocalPort { get; }
    }

    public sealed class SessionRequest
    {
        internal SessionRequest(int localPort)
        {
            pipeClient = new ClientPipe(localPort);
        }

        public readonly ClientPipe pipeClient;
    }

    public class Session
    {
        internal Session(string host, int port, int localPort)
        {
            this.host = host;
            this.port = port;
            oRequest = new SessionRequest(localPort);
        }

        public string host;

        /// <summary>
        /// The target port; changing it in BeforeRequest retargets the request.
        /// </summary>
        public int port;

        public readonly SessionRequest oRequest;
    }
}
