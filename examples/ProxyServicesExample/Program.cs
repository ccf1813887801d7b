// Joins the proxy services library as a host application would, and runs one service until Enter.
using System;
using System.Linq;
using Fiddler;
using Fiddler.ProxyServices.Extensions;
using Fiddler.ProxyServices.Interfaces;
using Fiddler.ProxyServices.Settings;
using Microsoft.Extensions.DependencyInjection;

const string Usage = """
    usage:
      forward [--port N] [--upstream LIST] [--bypass LIST] [--decrypt] [--create-root]
      reverse --port N --host-port M
      https-reverse --port N --host-port M (--pkcs12 FILE [--password P] [--alias A] | --hostname NAME [--create-root])
    """;

// Yields the argument after the first occurrence of name, or null when name is absent or is the
// last argument; for args forward --port 8080, Option("--port") gives "8080".
string Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
// An absent option gives port 0; text that is not a number from 0 to 65535 throws, and since every
// call comes inside the try below, that ends in exit code 1.
ushort Port(string name) => ushort.Parse(Option(name) ?? "0");

IServiceProvider services = new ServiceCollection()
    .AddFiddlerProxyManager()
    .AddProxyServices()
    .BuildServiceProvider();

// Runs outside the try and before any service starts, so an exception here is not turned into exit
// code 1.
if (args.Contains("--create-root"))
{
    CertMaker.CreateRootCertificate();
}

try
{
    // The first argument chooses the service; no argument or an unknown word prints the usage and
    // returns exit code 2.
    switch (args.FirstOrDefault())
    {
        case "forward":
            Run(services.GetRequiredService<IProxyService<ProxyStartSettings>>(), new ProxyStartSettings
            {
                ListenPort = Port("--port"),
                UpstreamGateway = Option("--upstream"),
                UpstreamGatewayBypassList = Option("--bypass"),
                DecryptHttps = args.Contains("--decrypt")
            });
            break;
        case "reverse":
            Run(services.GetRequiredService<IProxyService<HttpReverseProxyStartSettings>>(), new HttpReverseProxyStartSettings
            {
                ListenPort = Port("--port"),
                HostPort = Port("--host-port")
            });
            break;
        case "https-reverse":
            // Only --hostname picks the certificate source: present, a certificate is generated
            // from the root; absent, the --pkcs12 file is loaded. Every other field is still
            // filled, null where its option is missing.
            Run(services.GetRequiredService<IProxyService<HttpsReverseProxyStartSettings>>(), new HttpsReverseProxyStartSettings
            {
                ListenPort = Port("--port"),
                HostPort = Port("--host-port"),
                HttpsServerCertificateSourceChoice = Option("--hostname") != null
                    ? HttpsServerCertificateSourceChoice.GenerateWithRootCertificate
                    : HttpsServerCertificateSourceChoice.LoadFromPkcs12File,
                Pkcs12Filepath = Option("--pkcs12"),
                Pkcs12Password = Option("--password"),
                Pkcs12Alias = Option("--alias"),
                Hostname = Option("--hostname")
            });
            break;
        default:
            Console.Error.WriteLine(Usage);
            return 2;
    }
}
catch (Exception e)
{
    Console.Error.WriteLine("start failed: " + e.Message);
    return 1;
}
return 0;

// Start runs before the prompt, so when it throws, Stop is never reached; when standard input has
// ended, ReadLine returns null at once and the service stops straight away.
static void Run<TSettings>(IProxyService<TSettings> service, TSettings settings)
    where TSettings : ProxyStartSettingsBase
{
    service.Start(settings);
    Console.WriteLine($"listening on port {settings.ListenPort}; press Enter to stop");
    Console.ReadLine();
    service.Stop();
}
