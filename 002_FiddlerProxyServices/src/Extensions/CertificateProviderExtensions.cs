/*
 * Extension that reports whether a certificate provider has a root certificate, by checking that
 * GetRootCertificate returns non-null.
 */
using System;
using Fiddler;

namespace Fiddler.ProxyServices.Extensions
{
    public static class CertificateProviderExtensions
    {
        [Obsolete("Please use CertMaker.HasRootCertificate() method instead")]
        public static bool HasRootCertificate(this ICertificateProvider certificateProvider)
        {
            return certificateProvider.GetRootCertificate() != null;
        }
    }
}
