/*
 * Starts the built EvvaNo.exe under mono once per test class, with EVVANO_SPOOL set to a fresh
 * temp folder and EVVANO_ALLOWED_ORIGINS set to the POS page. It waits until the service answers
 * over HTTPS and kills it on Dispose. Client talks to that process over TLS on port 65500, by
 * plain GET or by a hand-made WebSocket handshake. Client also loads the same exe into the test
 * process to reach Program's private static members by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvaNo.Tests
{
    // The built EvvaNo.exe started under Mono, as the README's start command runs it, with a spool folder of its own.
    public sealed class StartedProgram : IDisposable
    {
        // CodeBase, since the test host may run a shadow copy of this assembly
        public static readonly string Exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(StartedProgram).Assembly.CodeBase).LocalPath)
            .Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin")), "EvvaNo.exe");

        /// <summary>
        /// A new GUID per fixture keeps each process's spooled files apart.
        /// </summary>
        public readonly string Spool = Path.Combine(Path.GetTempPath(), "evvano-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public StartedProgram()
        {
            Directory.CreateDirectory(Spool);
            // UseShellExecute must be false for the EnvironmentVariables below to reach the child
            // process.
            var info = new ProcessStartInfo("mono", $"\"{Exe}\"") { UseShellExecute = false };
            info.EnvironmentVariables["EVVANO_SPOOL"] = Spool;
            info.EnvironmentVariables["EVVANO_ALLOWED_ORIGINS"] = Client.PosPage;
            process = Process.Start(info);
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    Client.Get("/");
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(300);
                }
            }
            // A constructor that throws leaves no fixture for anyone to dispose, so the process is
            // killed here.
            Dispose();
            throw new TimeoutException("EvvaNo did not answer at https://localhost:65500/");
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    // A client of the local service, and Program's private members for the tests that call them.
    internal static class Client
    {
        public const string PosPage = "https://pos.example";

        /// <summary>
        /// The exe is loaded into the test process as well, so members called through it run here,
        /// not in the mono process started above.
        /// </summary>
        public static readonly Type Program = Assembly.LoadFrom(StartedProgram.Exe).GetType("EvvaNo.Program");

        public static object? Call(string method, params object[] args) =>
            Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        public static object? Field(string name) =>
            Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static SslStream OpenTls()
        {
            // the service's certificate is self-signed
            var tcp = new TcpClient("localhost", 65500) { ReceiveTimeout = 10000 };
            var ssl = new SslStream(tcp.GetStream(), false, (_, __, ___, ____) => true);
            ssl.AuthenticateAsClient("localhost");
            return ssl;
        }

        // The whole response, head and body: the service closes each HTTP connection.
        public static string Get(string path, string origin = PosPage)
        {
            using var ssl = OpenTls();
            var request = Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: localhost:65500\r\nOrigin: {origin}\r\n\r\n");
            ssl.Write(request, 0, request.Length);
            // ReadToEnd returns once the service closes the connection.
            using var reader = new StreamReader(ssl);
            return reader.ReadToEnd();
        }

        public static WebSocket Connect(string origin = PosPage)
        {
            var ssl = OpenTls();
            var request = Encoding.ASCII.GetBytes($"GET / HTTP/1.1\r\nHost: localhost:65500\r\nOrigin: {origin}\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            ssl.Write(request, 0, request.Length);
            var head = new StringBuilder();
            // Reads one byte at a time so that no WebSocket frame bytes after the head are taken.
            // It stops at the blank line or when the stream ends.
            for (int b; !head.ToString().EndsWith("\r\n\r\n") && (b = ssl.ReadByte()) >= 0;) head.Append((char)b);
            // The expected value is the Base64 SHA-1 of this key plus the fixed WebSocket GUID,
            // the same sum the stub computes.
            if (!head.ToString().Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=")) throw new InvalidOperationException(head.ToString());
            // false makes this the client side of the protocol.
            return WebSocketProtocol.CreateFromStream(ssl, false, null, TimeSpan.FromSeconds(30));
        }

        // Sends each message on one WebSocket connection, returns the replies, and closes.
        public static async Task<string[]> AskAsync(params string[] messages)
        {
            using var socket = Connect();
            var replies = new string[messages.Length];
            var buffer = new byte[65536];
            for (var i = 0; i < messages.Length; i++)
            {
                var bytes = Encoding.UTF8.GetBytes(messages[i]);
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                // One receive per message, so a reply is taken as what a single ReceiveAsync
                // returns into the 64 KiB buffer.
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                replies[i] = Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            return replies;
        }
    }
}
