/*
 * The settings read depend on the source choice: the PKCS#12 path, password and alias for
 * LoadFromPkcs12File, and only Hostname for GenerateWithRootCertificate.
 */
namespace Fiddler.ProxyServices.Settings
{
    public enum HttpsServerCertificateSourceChoice
    {
        LoadFromPkcs12File,
        GenerateWithRootCertificate
    }

    public class HttpsReverseProxyStartSettings : HttpReverseProxyStartSettings
    {
        public HttpsServerCertificateSourceChoice HttpsServerCertificateSourceChoice { get; set; }

        public string Pkcs12Filepath { get; set; }

        public string Pkcs12Password { get; set; }

        public string Pkcs12Alias { get; set; }

        public string Hostname { get; set; }
    }
}
