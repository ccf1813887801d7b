using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace ProxyServicesTests;

/// <summary>
/// A loopback HTTP server of the test's own: answers every request with its request line as the
/// body, and keeps the request lines it saw.
/// </summary>
internal sealed class OriginServer : IDisposable
{
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly ConcurrentQueue<string> RequestLines = new ConcurrentQueue<string>();

    public OriginServer()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                string requestLine = await reader.ReadLineAsync() ?? string.Empty;
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                {
                }
                RequestLines.Enqueue(requestLine);
                byte[] body = Encoding.ASCII.GetBytes(requestLine);
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
        });
    }

    public ushort Port => (ushort)((IPEndPoint)listener.LocalEndpoint).Port;

    public void Dispose() => listener.Stop();
}

internal static class LoopbackHttp
{
    /// <summary>
    /// Sends a raw request to the port and returns the response, read to the end; over TLS when
    /// a server certificate check is given.
    /// </summary>
    public static async Task<string> SendAsync(int port, string request, Action<X509Certificate> checkServerCertificate = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        Stream stream = client.GetStream();
        if (checkServerCertificate != null)
        {
            var tls = new SslStream(stream, false, (_, certificate, _, _) =>
            {
                checkServerCertificate(certificate);
                return true;
            });
            await tls.AuthenticateAsClientAsync("localhost");
            stream = tls;
        }
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        return await new StreamReader(stream, Encoding.ASCII).ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(20));
    }
}
