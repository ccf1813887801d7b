/*
 * Variant of the reverse proxy whose endpoint serves HTTPS, with the server certificate either
 * loaded from a PKCS#12 file or tied to a hostname when a root certificate is present.
 * ValidateStartConditions checks that the fields needed by the chosen source are filled, and
 * CreateReverseProxy then picks the matching endpoint overload. Forwarding of requests to HostPort
 * is inherited unchanged.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Fiddler.ProxyServices.Interfaces;
using Fiddler.ProxyServices.Settings;
using Fiddler.ProxyServices.FiddlerProxyManager;

namespace Fiddler.ProxyServices
{
    public class HttpsReverseProxyService
        : HttpReverseProxyService<HttpsReverseProxyStartSettings>, IProxyService<HttpsReverseProxyStartSettings>
    {
        /// <summary>
        /// The certificate provider argument is ignored; both constructors only pass on the proxy
        /// manager.
        /// </summary>
        [Obsolete("Please use HttpsReverseProxyService(IFiddlerProxyManager) constructor!")]
        public HttpsReverseProxyService(ICertificateProvider5 certificateProvider, IFiddlerProxyManager fiddlerProxyManager)
            : base(fiddlerProxyManager)
        {
        }

        public HttpsReverseProxyService(IFiddlerProxyManager fiddlerProxyManager)
            : base(fiddlerProxyManager)
        {
        }

        protected override void ValidateStartConditions(HttpsReverseProxyStartSettings proxyStartSettings)
        {
            base.ValidateStartConditions(proxyStartSettings);

            // Only the fields of the chosen source are checked; for example, with
            // LoadFromPkcs12File an empty Hostname is accepted, while any enum value outside the
            // two known choices is rejected here.
            switch (proxyStartSettings.HttpsServerCertificateSourceChoice)
            {
                case HttpsServerCertificateSourceChoice.LoadFromPkcs12File:
                    if (string.IsNullOrEmpty(proxyStartSettings.Pkcs12Filepath))
                    {
                        throw new InvalidOperationException($"You must set the {nameof(proxyStartSettings.Pkcs12Filepath)} property before calling the Start method.");
                    }

                    break;
                case HttpsServerCertificateSourceChoice.GenerateWithRootCertificate:
                    if (string.IsNullOrEmpty(proxyStartSettings.Hostname))
                    {
                        throw new InvalidOperationException($"You must set the {nameof(proxyStartSettings.Hostname)} property before calling the Start method.");
                    }

                    // A root certificate must already exist for this source, and Start fails here
                    // before any existing proxy is removed or disposed.
                    if (!CertMaker.HasRootCertificate())
                    {
                        throw new InvalidOperationException("You must generate or load an HTTPS root certificate before you can start the HTTPS reverse proxy.");
                    }

                    break;
                default:
                    throw new NotSupportedException("Your choice for HTTPS Server Certificate source is not supported.");

            }
        }

        /// <summary>
        /// Returns null for an unknown choice or missing input, which the base CreateProxy turns
        /// into an InvalidOperationException naming the port.
        /// </summary>
        protected override Proxy CreateReverseProxy(HttpsReverseProxyStartSettings proxyStartSettings)
        {
            switch (proxyStartSettings.HttpsServerCertificateSourceChoice)
            {
                case HttpsServerCertificateSourceChoice.LoadFromPkcs12File:
                    return this.CreateHttpsReverseProxy(proxyStartSettings.ListenPort, proxyStartSettings.AllowRemoteClients, proxyStartSettings.Pkcs12Filepath, proxyStartSettings.Pkcs12Password, proxyStartSettings.Pkcs12Alias);
                case HttpsServerCertificateSourceChoice.GenerateWithRootCertificate:
                    return this.CreateHttpsReverseProxy(proxyStartSettings.ListenPort, proxyStartSettings.AllowRemoteClients, proxyStartSettings.Hostname);
                default:
                    return null;
            }
        }

        private Proxy CreateHttpsReverseProxy(ushort listenPort, bool allowRemoteClients, string pkcs12Filepath, string password, string alias)
        {
            if (string.IsNullOrEmpty(pkcs12Filepath))
            {
                return null;
            }

            // Opens the PKCS#12 file with the given password; a file that cannot be read or
            // decrypted throws from here and out of Start.
            X509Certificate2 certificate = new X509Certificate2(pkcs12Filepath, password);
            // FriendlyName can be set only on Windows; elsewhere the setter throws, so the alias is
            // not applied there.
            if (OperatingSystem.IsWindows())
            {
                certificate.FriendlyName = alias;
            }
            // This overload takes the loaded certificate object, so the endpoint presents that
            // certificate.
            return FiddlerApplication.CreateProxyEndpoint((int)listenPort, allowRemoteClients, certificate);
        }

        private Proxy CreateHttpsReverseProxy(ushort listenPort, bool allowRemoteClients, string hostname)
        {
            if (string.IsNullOrEmpty(hostname))
            {
                return null;
            }

            // The hostname overload serves the GenerateWithRootCertificate choice; validation has
            // already ensured a root certificate exists.
            return FiddlerApplication.CreateProxyEndpoint((int)listenPort, allowRemoteClients, hostname);
        }
    }
}
