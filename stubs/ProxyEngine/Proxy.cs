// Stand-in for the outside proxy engine: a proxy endpoint on a TCP port that reads one HTTP/1.1
// request per connection, raises BeforeRequest, sends the request on and relays the response.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Telerik.NetworkConnections;

namespace Fiddler
{
    public class Proxy : IDisposable
    {
        private const int MaxHeadBytes = 64 * 1024;
        private static readonly string[] HopByHopHeaders = { "Connection", "Proxy-Connection", "Keep-Alive", "Proxy-Authorization" };
        private readonly TcpListener listener;
        private readonly X509Certificate2 serverCertificate;
        private readonly bool decryptConnect;
        private readonly ProxySettings upstream;
        private volatile bool listening;

        /// <summary>
        /// Listens on 127.0.0.1, or on every address where remote clients are allowed; port 0 takes a
        /// free port. With a certificate, every connection is TLS-terminated first.
        /// </summary>
        internal Proxy(int port, bool allowRemote, X509Certificate2 serverCertificate, bool decryptConnect, ProxySettings upstream)
        {
            this.serverCertificate = serverCertificate;
            this.decryptConnect = decryptConnect;
            this.upstream = upstream;
            listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, port);
            listener.Start();
            ListenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listening = true;
            _ = AcceptAsync();
        }

        public int ListenPort { get; }

        public bool IsListening => listening;

        public void Dispose()
        {
            listening = false;
            listener.Stop();
        }

        private async Task AcceptAsync()
        {
            while (listening)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                _ = HandleAsync(client);
            }
        }

        private async Task HandleAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    int localPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                    Stream stream = client.GetStream();
                    if (serverCertificate != null)
                    {
                        var tls = new SslStream(stream);
                        await tls.AuthenticateAsServerAsync(serverCertificate);
                        stream = tls;
                    }

                    // Only one request is read per connection, and the connection closes once it
                    // is answered, unlike the proxy engine, which keeps client connections open
                    // for further requests.
                    Request request = await Request.ReadAsync(stream);
                    if (request == null)
                    {
                        return;
                    }
                    if (string.Equals(request.Method, "CONNECT", StringComparison.OrdinalIgnoreCase))
                    {
                        await ConnectAsync(stream, request, localPort);
                    }
                    else
                    {
                        (string host, int port) = SplitHostPort(request.Header("Host"), serverCertificate != null ? 443 : 80);
                        await ForwardAsync(stream, request, new Session(host, port, localPort), false);
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is AuthenticationException || e is InvalidDataException)
                {
                    // A client or server that breaks off ends only its own connection.
                }
            }
        }

        /// <summary>
        /// A blind tunnel, or with DecryptSSL a TLS answer under a certificate for the host, whose
        /// inner request is sent on over TLS.
        /// </summary>
        private async Task ConnectAsync(Stream client, Request request, int localPort)
        {
            (string host, int port) = SplitHostPort(request.Target, 443);
            if (!decryptConnect)
            {
                using TcpClient server = await OpenAsync(host, port, true);
                await WriteAsync(client, "HTTP/1.1 200 Connection Established\r\n\r\n");
                NetworkStream serverStream = server.GetStream();
                await Task.WhenAny(client.CopyToAsync(serverStream), serverStream.CopyToAsync(client));
                return;
            }

            await WriteAsync(client, "HTTP/1.1 200 Connection Established\r\n\r\n");
            using var tls = new SslStream(client);
            await tls.AuthenticateAsServerAsync(CertMaker.CertificateFor(host));
            // Only the first request inside the decrypted tunnel is forwarded, whereas the proxy
            // engine handles each request sent over it.
            Request inner = await Request.ReadAsync(tls);
            if (inner != null)
            {
                await ForwardAsync(tls, inner, new Session(host, port, localPort), true);
            }
        }

        private async Task ForwardAsync(Stream client, Request request, Session session, bool secure)
        {
            string path = request.Target;
            if (Uri.TryCreate(request.Target, UriKind.Absolute, out Uri uri) && uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                (session.host, session.port, path) = (uri.Host, uri.Port, uri.PathAndQuery);
            }

            FiddlerApplication.RaiseBeforeRequest(session);

            (string Host, int Port)? gateway = secure ? null : upstream?.GatewayFor(session.host, false);
            using TcpClient server = gateway is { } via ? await Connect(via.Host, via.Port) : await OpenAsync(session.host, session.port, secure);
            Stream serverStream = server.GetStream();
            if (secure)
            {
                // Like any intercepting proxy, it cannot judge the server's certificate for the client.
                var tls = new SslStream(serverStream, false, (_, _, _, _) => true);
                await tls.AuthenticateAsClientAsync(session.host);
                serverStream = tls;
            }

            var head = new StringBuilder();
            head.Append(request.Method).Append(' ')
                .Append(gateway != null ? "http://" + session.host + ":" + session.port + path : path)
                .Append(' ').Append(request.Version).Append("\r\n");
            foreach ((string name, string value) in request.Headers.Where(header => !IsHopByHop(header.Name)))
            {
                head.Append(name).Append(": ").Append(value).Append("\r\n");
            }
            // Each request goes to a new server connection marked Connection: close, while the
            // proxy engine reuses server connections.
            head.Append("Connection: close\r\n\r\n");
            await WriteAsync(serverStream, head.ToString());
            await serverStream.WriteAsync(request.Body);
            // The response is copied through as raw bytes until the server closes, with no parsing
            // of its status line or headers, unlike the proxy engine, which parses each response
            // into the session.
            await serverStream.CopyToAsync(client);
        }

        /// <summary>
        /// A TCP connection to the host, through the https gateway for a tunnel (secure) unless the
        /// host bypasses it.
        /// </summary>
        private async Task<TcpClient> OpenAsync(string host, int port, bool secure)
        {
            if (!secure || upstream?.GatewayFor(host, true) is not { } gateway)
            {
                return await Connect(host, port);
            }

            TcpClient server = await Connect(gateway.Host, gateway.Port);
            NetworkStream stream = server.GetStream();
            await WriteAsync(stream, "CONNECT " + host + ":" + port + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\n\r\n");
            string status = (await Request.ReadHeadAsync(stream))?.FirstOrDefault() ?? string.Empty;
            if (status.Split(' ').ElementAtOrDefault(1) != "200")
            {
                server.Dispose();
                throw new IOException("The gateway refused the tunnel: " + status);
            }
            return server;
        }

        private static async Task<TcpClient> Connect(string host, int port)
        {
            var client = new TcpClient();
            await client.ConnectAsync(host, port);
            return client;
        }

        private static bool IsHopByHop(string name)
        {
            return HopByHopHeaders.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        private static (string Host, int Port) SplitHostPort(string authority, int defaultPort)
        {
            int colon = authority.LastIndexOf(':');
            if (colon > 0 && authority.IndexOf(']', colon) < 0 && int.TryParse(authority.Substring(colon + 1), out int port))
            {
                return (authority.Substring(0, colon).Trim('[', ']'), port);
            }
            return (authority.Trim('[', ']'), defaultPort);
        }

        private static Task WriteAsync(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        private sealed class Request
        {
            public string Method;
            public string Target;
            public string Version;
            public readonly List<(string Name, string Value)> Headers = new List<(string Name, string Value)>();
            public byte[] Body = Array.Empty<byte>();

            public string Header(string name)
            {
                return Headers.FirstOrDefault(header => string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
            }

            /// <summary>
            /// Reads a request line, its headers and its Content-Length body; null when the
            /// connection closes before a request.
            /// </summary>
            public static async Task<Request> ReadAsync(Stream stream)
            {
                List<string> lines = await ReadHeadAsync(stream);
                if (lines == null)
                {
                    return null;
                }

                string[] parts = lines[0].Split(' ');
                if (parts.Length != 3)
                {
                    throw new InvalidDataException("Malformed request line: " + lines[0]);
                }
                var request = new Request { Method = parts[0], Target = parts[1], Version = parts[2] };
                foreach (string line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        request.Headers.Add((line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                    }
                }
                // Only a Content-Length body is read; a chunked request body is neither read nor
                // forwarded, whereas the proxy engine reads chunked request bodies too.
                if (int.TryParse(request.Header("Content-Length"), out int length) && length > 0)
                {
                    request.Body = new byte[length];
                    await stream.ReadExactlyAsync(request.Body);
                }
                return request;
            }

            /// <summary>
            /// The lines of a message head up to its blank line, read byte by byte so that nothing
            /// after the head is consumed.
            /// </summary>
            public static async Task<List<string>> ReadHeadAsync(Stream stream)
            {
                var head = new MemoryStream();
                var one = new byte[1];
                while (!EndsWithBlankLine(head))
                {
                    if (await stream.ReadAsync(one, 0, 1) == 0)
                    {
                        return head.Length == 0 ? null : throw new InvalidDataException("The connection closed inside a message head.");
                    }
                    if (head.Length >= MaxHeadBytes)
                    {
                        throw new InvalidDataException("The message head is too large.");
                    }
                    head.WriteByte(one[0]);
                }
                return Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            private static bool EndsWithBlankLine(MemoryStream head)
            {
                byte[] buffer = head.GetBuffer();
                long length = head.Length;
                return length >= 4 && buffer[length - 4] == '\r' && buffer[length - 3] == '\n' && buffer[length - 2] == '\r' && buffer[length - 1] == '\n';
            }
        }
    }
}
