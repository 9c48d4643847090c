// A small replacement for the Titanium.Web.Proxy package, which is not served here. It serves one
// request per connection: plain HTTP, and HTTPS through CONNECT, decrypted with a certificate
// signed by its own root.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Models;

namespace Titanium.Web.Proxy
{
    public class ProxyServer
    {
        // The system proxy points back at this proxy, so requests passed on must not use it.
        private static readonly HttpClient Upstream = new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });
        private readonly X509Certificate2 _rootCertificate;
        private readonly ConcurrentDictionary<string, X509Certificate2> _hostCertificates = new();
        private readonly List<ExplicitProxyEndPoint> _endPoints = new();
        private readonly List<TcpListener> _listeners = new();

        public event Func<object, SessionEventArgs, Task>? BeforeRequest;

        /// <summary>
        /// The root certificate is kept in rootCert.pfx in the program's folder so that later starts
        /// reuse it. Only trust for the current user is done here; the program passes false for the
        /// machine-wide flags.
        /// </summary>
        public ProxyServer(bool userTrustRootCertificate, bool machineTrustRootCertificate, bool trustRootCertificateAsAdmin)
        {
            _rootCertificate = LoadOrCreateRootCertificate(Path.Combine(AppContext.BaseDirectory, "rootCert.pfx"));
            if (userTrustRootCertificate)
            {
                using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // Windows asks the user before adding a root, so it is only added once.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, _rootCertificate.Thumbprint, false).Count == 0)
                    store.Add(X509CertificateLoader.LoadCertificate(_rootCertificate.RawData));
            }
        }

        public void AddEndPoint(ExplicitProxyEndPoint endPoint) => _endPoints.Add(endPoint);

        /// <summary>
        /// Returns at once: connections are accepted off the caller's thread.
        /// </summary>
        public void Start()
        {
            foreach (var endPoint in _endPoints)
            {
                var listener = new TcpListener(endPoint.IpAddress, endPoint.Port);
                listener.Start();
                _listeners.Add(listener);
                _ = Task.Run(() => AcceptConnections(listener, endPoint));
            }
        }

        public void Stop()
        {
            foreach (var listener in _listeners)
                listener.Stop();
            _listeners.Clear();
        }

        private async Task AcceptConnections(TcpListener listener, ExplicitProxyEndPoint endPoint)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    return; // Stop closed the listener.
                }
                _ = Task.Run(() => HandleConnection(client, endPoint));
            }
        }

        private async Task HandleConnection(TcpClient client, ExplicitProxyEndPoint endPoint)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var head = await ReadHead(stream);
                    if (head == null) return;
                    var requestLine = head[0].Split(' ');
                    if (requestLine[0] != "CONNECT")
                    {
                        await Serve(stream, head, new Uri(requestLine[1]));
                        return;
                    }

                    // Tunnelling without decryption is not part of this replacement.
                    if (!endPoint.DecryptSsl) return;
                    await WriteAscii(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(CertificateFor(new Uri("https://" + requestLine[1]).Host));
                    head = await ReadHead(ssl);
                    if (head == null) return;
                    await Serve(ssl, head, new Uri("https://" + requestLine[1] + head[0].Split(' ')[1]));
                }
                catch (Exception)
                {
                    // Any failure, a handler's included, closes the connection without an answer.
                }
            }
        }

        private async Task Serve(Stream stream, string[] head, Uri requestUri)
        {
            var headers = head.Skip(1)
                .Select(line => (Name: line[..line.IndexOf(':')].Trim(), Value: line[(line.IndexOf(':') + 1)..].Trim()))
                .ToList();
            var contentLength = headers.Where(h => h.Name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                .Select(h => int.Parse(h.Value)).FirstOrDefault();
            var body = new byte[contentLength];
            await stream.ReadExactlyAsync(body);

            var session = new SessionEventArgs(requestUri);
            if (BeforeRequest != null)
            {
                foreach (var handler in BeforeRequest.GetInvocationList().Cast<Func<object, SessionEventArgs, Task>>())
                    await handler(this, session);
            }

            if (session.OkHtml != null)
            {
                var html = Encoding.UTF8.GetBytes(session.OkHtml);
                await WriteAscii(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
                    $"Content-Length: {html.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(html);
                return;
            }

            using var request = new HttpRequestMessage(new HttpMethod(head[0].Split(' ')[0]), requestUri);
            if (contentLength > 0) request.Content = new ByteArrayContent(body);
            foreach (var (name, value) in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(name, value))
                    request.Content?.Headers.TryAddWithoutValidation(name, value);
            }

            using var response = await Upstream.SendAsync(request);
            var responseBody = await response.Content.ReadAsByteArrayAsync();
            var responseHead = new StringBuilder($"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}\r\n");
            // The values are written as the server sent them; the body is sent whole, so its
            // framing headers are written anew below.
            foreach (var header in response.Headers.NonValidated.Concat(response.Content.Headers.NonValidated))
            {
                if (header.Key is "Transfer-Encoding" or "Content-Length" or "Connection") continue;
                foreach (var value in header.Value)
                    responseHead.Append($"{header.Key}: {value}\r\n");
            }
            responseHead.Append($"Content-Length: {responseBody.Length}\r\nConnection: close\r\n\r\n");
            await WriteAscii(stream, responseHead.ToString());
            await stream.WriteAsync(responseBody);
        }

        /// <summary>
        /// Reads up to the blank line byte by byte, so that nothing after the head is taken.
        /// Returns the lines, or null if the connection closed first.
        /// </summary>
        private static async Task<string[]?> ReadHead(Stream stream)
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            while (bytes.Count < 4 || bytes[^4] != '\r' || bytes[^3] != '\n' || bytes[^2] != '\r' || bytes[^1] != '\n')
            {
                if (await stream.ReadAsync(one) == 0) return null;
                bytes.Add(one[0]);
            }
            return Encoding.Latin1.GetString(bytes.ToArray(), 0, bytes.Count - 4).Split("\r\n");
        }

        private static async Task WriteAscii(Stream stream, string text) => await stream.WriteAsync(Encoding.ASCII.GetBytes(text));

        private static X509Certificate2 LoadOrCreateRootCertificate(string path)
        {
            if (File.Exists(path)) return X509CertificateLoader.LoadPkcs12FromFile(path, null);

            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Local Proxy Root", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            var pfx = created.Export(X509ContentType.Pfx);
            File.WriteAllBytes(path, pfx);
            return X509CertificateLoader.LoadPkcs12(pfx, null);
        }

        /// <summary>
        /// One certificate per host, named in its subject alternative name and signed by the root.
        /// It is round-tripped through PFX because SslStream on Windows refuses an ephemeral key.
        /// </summary>
        private X509Certificate2 CertificateFor(string host) => _hostCertificates.GetOrAdd(host, _ =>
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var serialNumber = RandomNumberGenerator.GetBytes(16);
            serialNumber[0] &= 0x7f;
            using var issued = request.Create(_rootCertificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serialNumber);
            using var withKey = issued.CopyWithPrivateKey(key);
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
        });
    }
}
