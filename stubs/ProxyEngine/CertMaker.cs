// Stand-in for the outside proxy engine: a root certificate kept in memory, and certificates for
// hosts signed by it.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fiddler
{
    public interface ICertificateProvider
    {
        /// <summary>
        /// Null until a root exists.
        /// </summary>
        X509Certificate2 GetRootCertificate();
    }

    public interface ICertificateProvider5 : ICertificateProvider
    {
    }

    public static class CertMaker
    {
        private static readonly object Sync = new object();

        public static ICertificateProvider oCertProvider { get; private set; }

        public static void EnsureReady()
        {
            lock (Sync)
            {
                oCertProvider ??= new InMemoryCertificateProvider();
            }
        }

        public static bool HasRootCertificate()
        {
            EnsureReady();
            return oCertProvider.GetRootCertificate() != null;
        }

        /// <summary>
        /// Creates a self-signed root certificate, kept in memory, unless one exists.
        /// </summary>
        public static bool CreateRootCertificate()
        {
            EnsureReady();
            return ((InMemoryCertificateProvider)oCertProvider).CreateRootCertificate();
        }

        internal static X509Certificate2 CertificateFor(string host)
        {
            EnsureReady();
            return ((InMemoryCertificateProvider)oCertProvider).CertificateFor(host);
        }
    }

    internal sealed class InMemoryCertificateProvider : ICertificateProvider5
    {
        private readonly ConcurrentDictionary<string, X509Certificate2> hostCertificates =
            new ConcurrentDictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        private X509Certificate2 root;

        public X509Certificate2 GetRootCertificate()
        {
            return root;
        }

        public bool CreateRootCertificate()
        {
            lock (hostCertificates)
            {
                if (root == null)
                {
                    using RSA key = RSA.Create(2048);
                    var request = new CertificateRequest("CN=Proxy Engine Stand-in Root", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                    root = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
                }
                return true;
            }
        }

        public X509Certificate2 CertificateFor(string host)
        {
            X509Certificate2 signer = root ?? throw new InvalidOperationException("There is no root certificate to sign a certificate for " + host + ".");
            return hostCertificates.GetOrAdd(host, _ =>
            {
                using RSA key = RSA.Create(2048);
                var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                if (IPAddress.TryParse(host, out IPAddress address))
                {
                    names.AddIpAddress(address);
                }
                else
                {
                    names.AddDnsName(host);
                }
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                byte[] serial = RandomNumberGenerator.GetBytes(16);
                using X509Certificate2 signed = request.Create(signer, DateTimeOffset.UtcNow.AddDays(-1), signer.NotAfter.AddDays(-1), serial);
                // A round trip through PKCS#12 gives a certificate whose key TLS can use on every platform.
                return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
            });
        }
    }
}
