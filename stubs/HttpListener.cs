// Stand-in for System.Net.HttpListener, compiled only off Windows: Mono's own listener serves HTTPS but has no
// WebSocket upgrade. It holds only what Program.cs calls: HTTPS on the loopback address with the localhost.pfx
// that the build makes beside the exe, HTTP/1.1 request heads, and the WebSocket handshake, after which
// WebSocketProtocol reads and writes the frames.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace System.Net
{
    internal sealed class HttpListener
    {
        private TcpListener? tcp;
        private X509Certificate2? certificate;

        public List<string> Prefixes { get; } = new();

        public bool IsListening { get; private set; }

        public void Start()
        {
            // Unlike System.Net.HttpListener, which listens on every registered prefix, this stub
            // binds only the loopback address and the port of the first prefix, ignoring its
            // scheme, host and path.
            tcp = new TcpListener(IPAddress.Loopback, new Uri(Prefixes[0]).Port);
            tcp.Start();
            IsListening = true;
        }

        public void Stop()
        {
            IsListening = false;
            tcp?.Stop();
        }

        public async Task<HttpListenerContext> GetContextAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await tcp!.AcceptTcpClientAsync();
                }
                catch (Exception) when (!IsListening)
                {
                    throw new HttpListenerException(995, "The listener was stopped.");
                }

                try
                {
                    certificate ??= new X509Certificate2(
                        Path.Combine(Path.GetDirectoryName(typeof(HttpListener).Assembly.Location)!, "localhost.pfx"), "");
                    // This stub always negotiates TLS, with the certificate read from
                    // localhost.pfx; the real listener uses TLS only for https prefixes, with a
                    // certificate bound in Windows.
                    var ssl = new SslStream(client.GetStream());
                    await ssl.AuthenticateAsServerAsync(certificate);
                    return new HttpListenerContext(client, ssl, await ReadHeadAsync(ssl));
                }
                catch (Exception ex)
                {
                    // as with the real listener, a failed handshake or request head drops only that connection
                    Console.WriteLine("Connection dropped: " + ex.Message);
                    client.Close();
                }
            }
        }

        private static async Task<string[]> ReadHeadAsync(Stream stream)
        {
            // byte by byte, so nothing after the head (WebSocket frames) is taken from the stream
            var head = new StringBuilder();
            var one = new byte[1];
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                if (await stream.ReadAsync(one, 0, 1) == 0) throw new IOException("The connection closed inside the request head.");
                head.Append((char)one[0]);
            }
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    internal sealed class HttpListenerContext
    {
        private readonly SslStream stream;

        internal HttpListenerContext(TcpClient client, SslStream stream, string[] head)
        {
            this.stream = stream;
            Request = new HttpListenerRequest(head);
            Response = new HttpListenerResponse(client, stream);
        }

        public HttpListenerRequest Request { get; }

        public HttpListenerResponse Response { get; }

        /// <summary>
        /// This stub skips the checks of the real method, which throws when the request is not a
        /// WebSocket upgrade. It also never answers with a Sec-WebSocket-Protocol header, even when
        /// subProtocol is given.
        /// </summary>
        public async Task<HttpListenerWebSocketContext> AcceptWebSocketAsync(string? subProtocol)
        {
            using var sha1 = SHA1.Create();
            var key = Request.Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key)));
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length);
            return new HttpListenerWebSocketContext(WebSocketProtocol.CreateFromStream(stream, true, subProtocol, TimeSpan.FromSeconds(30)));
        }
    }

    internal sealed class HttpListenerWebSocketContext
    {
        internal HttpListenerWebSocketContext(WebSocket webSocket)
        {
            WebSocket = webSocket;
        }

        public WebSocket WebSocket { get; }
    }

    internal sealed class HttpListenerRequest
    {
        internal HttpListenerRequest(string[] head)
        {
            foreach (var line in head.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            Url = new Uri(new Uri("https://" + (Headers["Host"] ?? "localhost")), head[0].Split(' ')[1]);
        }

        public WebHeaderCollection Headers { get; } = new();

        public Uri? Url { get; }

        public bool IsWebSocketRequest =>
            string.Equals(Headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase)
            && (Headers["Connection"] ?? "").IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal sealed class HttpListenerResponse
    {
        private readonly TcpClient client;
        private readonly Stream stream;

        internal HttpListenerResponse(TcpClient client, Stream stream)
        {
            this.client = client;
            this.stream = stream;
        }

        public int StatusCode { get; set; } = 200;

        public string? ContentType { get; set; }

        public WebHeaderCollection Headers { get; } = new();

        public MemoryStream OutputStream { get; } = new();

        public void Close()
        {
            if (ContentType != null) Headers["Content-Type"] = ContentType;
            Headers["Content-Length"] = OutputStream.Length.ToString();
            Headers["Connection"] = "close";
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {StatusCode} {(HttpStatusCode)StatusCode}\r\n{Headers}");
            stream.Write(head, 0, head.Length);
            OutputStream.WriteTo(stream);
            stream.Dispose();
            client.Close();
        }
    }
}
