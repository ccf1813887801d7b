/*
 * Exercises the proxy services resolved from dependency injection: the HTTP reverse proxy, the
 * forward proxy with or without an upstream gateway, the HTTPS reverse proxy with a PKCS#12 file
 * or a generated certificate, and which proxy the engine's shared oProxy points to. Most tests
 * start a service with a settings object, send raw HTTP to settings.ListenPort over loopback, and
 * check the request line that OriginServer echoes back. Services are stopped in finally so later
 * tests find the engine free. Parallel runs are off for the whole assembly because the services
 * share static engine state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Fiddler;
using Fiddler.ProxyServices.Extensions;
using Fiddler.ProxyServices.Interfaces;
using Fiddler.ProxyServices.Settings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The services share the engine's static oProxy and BeforeRequest event.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProxyServicesTests;

public class ProxyServicesJobsTests
{
    /// <summary>
    /// Every call builds a new container, so services come from separate providers unless the same
    /// provider is passed in.
    /// </summary>
    private static IServiceProvider Services()
    {
        return new ServiceCollection().AddFiddlerProxyManager().AddProxyServices().BuildServiceProvider();
    }

    private static IProxyService<TSettings> Service<TSettings>(IServiceProvider services = null)
        where TSettings : ProxyStartSettingsBase
    {
        return (services ?? Services()).GetRequiredService<IProxyService<TSettings>>();
    }

    /// <summary>
    /// The target goes into the start line as given, so callers choose between origin form and
    /// absolute form.
    /// </summary>
    private static string Get(string target, int hostPort) => $"GET {target} HTTP/1.1\r\nHost: 127.0.0.1:{hostPort}\r\n\r\n";

    [Fact]
    public async Task TheHttpReverseProxyReachesHostPort()
    {
        using var origin = new OriginServer();
        var service = Service<HttpReverseProxyStartSettings>();
        var settings = new HttpReverseProxyStartSettings { HostPort = origin.Port };

        service.Start(settings);
        try
        {
            Assert.True(service.IsListening);
            // The origin echoes the request line it received as the body, so a response ending in
            // the same path and query shows the proxy forwarded it unchanged to HostPort.
            string response = await LoopbackHttp.SendAsync(settings.ListenPort, Get("/reverse?x=1", settings.ListenPort));
            Assert.StartsWith("HTTP/1.1 200 OK", response);
            Assert.EndsWith("\r\n\r\nGET /reverse?x=1 HTTP/1.1", response);
        }
        finally
        {
            service.Stop();
        }
        Assert.False(service.IsListening);
    }

    [Theory]
    [InlineData(false, null)]
    [InlineData(true, null)]
    [InlineData(false, "localhost;127.0.0.*")]
    public async Task TheForwardProxyRelaysDirectlyOrThroughItsUpstreamGateway(bool viaGateway, string bypassList)
    {
        using var origin = new OriginServer();
        using var gateway = new OriginServer();
        var service = Service<ProxyStartSettings>();
        // The gateway sends http to the second OriginServer and https to port 1.
        var settings = new ProxyStartSettings { UpstreamGateway = $"http=127.0.0.1:{gateway.Port};https=127.0.0.1:1", UpstreamGatewayBypassList = bypassList };
        settings.UpstreamGateway = viaGateway || bypassList != null ? settings.UpstreamGateway : null;

        service.Start(settings);
        try
        {
            string absolute = $"http://127.0.0.1:{origin.Port}/a";
            string response = await LoopbackHttp.SendAsync(settings.ListenPort, Get(absolute, origin.Port));
            // Through the gateway the request line keeps the absolute URL, while the direct path
            // rewrites it to origin form "/a".
            Assert.EndsWith(viaGateway ? $"GET {absolute} HTTP/1.1" : "GET /a HTTP/1.1", response);
            // When the gateway answers, the origin never sees a request.
            Assert.Equal(viaGateway ? 0 : 1, origin.RequestLines.Count);
        }
        finally
        {
            service.Stop();
        }
    }

    [Fact]
    public async Task TheHttpsReverseProxyServesThePkcs12Certificate()
    {
        using var origin = new OriginServer();
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = new CertificateRequest("CN=pkcs12.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        string file = Path.GetTempFileName();
        // Writes the self-signed certificate and its key to a temporary PKCS#12 file protected by
        // the password that the settings carry.
        File.WriteAllBytes(file, certificate.Export(X509ContentType.Pkcs12, "secret"));
        var service = Service<HttpsReverseProxyStartSettings>();
        var settings = new HttpsReverseProxyStartSettings
        {
            HostPort = origin.Port,
            Pkcs12Filepath = file,
            Pkcs12Password = "secret",
            Pkcs12Alias = "test"
        };

        service.Start(settings);
        try
        {
            X509Certificate served = null;
            string response = await LoopbackHttp.SendAsync(settings.ListenPort, Get("/tls", settings.ListenPort), seen => served = seen);
            Assert.EndsWith("GET /tls HTTP/1.1", response);
            // Matching thumbprints show that the TLS handshake served the very certificate from
            // the file.
            Assert.Equal(certificate.GetCertHashString(), served.GetCertHashString());
        }
        finally
        {
            service.Stop();
            File.Delete(file);
        }
    }

    [Fact]
    public async Task CertificatesForHostsNeedARootAndAreSignedByIt()
    {
        using var origin = new OriginServer();
        var https = Service<HttpsReverseProxyStartSettings>();
        var settings = new HttpsReverseProxyStartSettings
        {
            HttpsServerCertificateSourceChoice = HttpsServerCertificateSourceChoice.GenerateWithRootCertificate,
            Hostname = "inspector.test",
            HostPort = origin.Port
        };
        // With no root certificate yet, a generated host certificate fails with
        // InvalidOperationException, and a forward proxy asking to decrypt HTTPS fails with
        // ArgumentException.
        Assert.False(CertMaker.HasRootCertificate());
        Assert.Throws<InvalidOperationException>(() => https.Start(settings));
        Assert.Throws<ArgumentException>(() => Service<ProxyStartSettings>().Start(new ProxyStartSettings { DecryptHttps = true }));

        Assert.True(CertMaker.CreateRootCertificate());
        https.Start(settings);
        try
        {
            X509Certificate served = null;
            string response = await LoopbackHttp.SendAsync(settings.ListenPort, Get("/generated", settings.ListenPort), seen => served = seen);
            Assert.EndsWith("GET /generated HTTP/1.1", response);
            // Once the root exists, the served certificate names the configured Hostname and is
            // issued by the root.
            Assert.Equal("CN=inspector.test", served.Subject);
            Assert.Equal(CertMaker.oCertProvider.GetRootCertificate().Subject, served.Issuer);
        }
        finally
        {
            https.Stop();
        }
    }

    [Fact]
    public void StoppingTheNewestServiceLeavesTheRemainingProxyAsOProxy()
    {
        // Both services come from one provider and share the engine's oProxy. It follows the most
        // recently started proxy, falls back to the remaining one when that stops, and is null
        // once both stop. HostPort 1 is never contacted here.
        IServiceProvider services = Services();
        var reverse = Service<HttpReverseProxyStartSettings>(services);
        var forward = Service<ProxyStartSettings>(services);
        var reverseSettings = new HttpReverseProxyStartSettings { HostPort = 1 };
        var forwardSettings = new ProxyStartSettings();

        reverse.Start(reverseSettings);
        forward.Start(forwardSettings);
        Assert.Equal(forwardSettings.ListenPort, FiddlerApplication.oProxy.ListenPort);

        forward.Stop();
        Assert.Equal(reverseSettings.ListenPort, FiddlerApplication.oProxy.ListenPort);
        reverse.Stop();
        Assert.Null(FiddlerApplication.oProxy);
    }

    [Fact]
    public void StartRefusesMissingSettings()
    {
        var https = Service<HttpsReverseProxyStartSettings>();

        // Null settings throw ArgumentNullException, an empty PKCS#12 path and a generated
        // certificate without a Hostname throw InvalidOperationException, and an unsupported
        // source choice throws NotSupportedException.
        Assert.Throws<ArgumentNullException>(() => Service<ProxyStartSettings>().Start(null));
        Assert.Throws<ArgumentNullException>(() => https.Start(null));
        Assert.Throws<InvalidOperationException>(() => https.Start(new HttpsReverseProxyStartSettings { Pkcs12Filepath = "" }));
        Assert.Throws<InvalidOperationException>(() => https.Start(new HttpsReverseProxyStartSettings
        {
            HttpsServerCertificateSourceChoice = HttpsServerCertificateSourceChoice.GenerateWithRootCertificate
        }));
        Assert.Throws<NotSupportedException>(() => https.Start(new HttpsReverseProxyStartSettings
        {
            HttpsServerCertificateSourceChoice = (HttpsServerCertificateSourceChoice)7
        }));
        // None of the refused starts leaves the service listening.
        Assert.False(https.IsListening);
    }
}
