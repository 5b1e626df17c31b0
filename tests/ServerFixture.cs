/*
 * Sets up one server and one WebSocket connection for every test class in the "Server" collection,
 * so those classes share them and xUnit does not run them in parallel. The constructor points
 * TMPDIR at a new empty folder, starts Server and connects as the page. Open performs the upgrade
 * handshake by hand, Frame and Send write masked client frames, and Receive reads the server's
 * unmasked frames, dropping those it is not waiting for. Sc runs sc.exe and captures its output,
 * and Dispose stops the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DS_Defender_VPN
{
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    // One server a run, started as App.OnStartup starts it, and one WebSocket connection to it.
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// A fixed key lets WebSocketTests compare the Sec-WebSocket-Accept header with a constant.
        /// </summary>
        public const string Key = "dGhlIHNhbXBsZSBub25jZQ==";
        /// <summary>
        /// Folder of the running executable, where the tests look for log.bin and dsd-vpn.conf.
        /// </summary>
        public static readonly string Folder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        public readonly string HandshakeResponse;
        TcpClient client;
        NetworkStream stream;

        public ServerFixture()
        {
            // The service manager's stand-in keeps its services under TMPDIR: start from none.
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
            Server.Start();
            HandshakeResponse = Open("http://localhost:8000");
        }

        // Closes the connection there is and opens one as a page from this origin; gives the server's answer to the handshake.
        public string Open(string origin)
        {
            client?.Close();
            for (int i = 0; ; ++i)
            {
                try { client = new TcpClient("127.0.0.1", 9013); break; }
                catch (SocketException) when (i < 50) { Thread.Sleep(100); }
            }
            stream = client.GetStream();
            // A reply that never comes then fails the read after 10 s instead of hanging the run.
            stream.ReadTimeout = 10000;

            Write(Encoding.UTF8.GetBytes($"GET / HTTP/1.1\r\nHost: localhost:9013\r\nOrigin: {origin}\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: {Key}\r\nSec-WebSocket-Version: 13\r\n\r\n"));
            var response = new StringBuilder();
            // Reading one byte at a time stops at the blank line, so no bytes of a following frame
            // are consumed; it also stops if the server closes the connection.
            for (int b; !response.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0;)
                response.Append((char)b);
            return response.ToString();
        }

        // One masked text frame.
        public static byte[] Frame(string json)
        {
            var payload = Encoding.UTF8.GetBytes(json);
            var mask = new byte[] { 1, 2, 3, 4 };
            var frame = new MemoryStream();
            // FIN set, text opcode.
            frame.WriteByte(0x81);
            if (payload.Length <= 125)
                frame.WriteByte((byte)(0x80 | payload.Length));
            else
            {
                // Longer payloads use 126 and a 16-bit big-endian length: 258 bytes gives 0xFE,
                // 0x01, 0x02.
                frame.WriteByte(0x80 | 126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            frame.Write(mask, 0, 4);
            // Client frames must be masked: each byte is XORed with mask[i % 4].
            frame.Write(payload.Select((b, i) => (byte)(b ^ mask[i % 4])).ToArray(), 0, payload.Length);
            return frame.ToArray();
        }

        // Sends one message, then gives the server time to act on it.
        public void Send(string json)
        {
            Write(Frame(json));
            Thread.Sleep(200);
        }

        public void Write(byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

        // Reads the server's frames until one with this method (and match) comes, skipping the others.
        public JObject Receive(string method, Func<JObject, bool> match = null)
        {
            while (true)
            {
                byte[] head = Read(2);
                int length = head[1];
                if (length == 126)
                    length = Read(2).Aggregate(0, (n, b) => n << 8 | b);
                else if (length == 127)
                    length = (int)Read(8).Aggregate(0L, (n, b) => n << 8 | b);
                var message = JObject.Parse(Encoding.UTF8.GetString(Read(length)));
                // Frames that don't match are dropped and cannot be received later.
                if (message["method"].ToString() == method && (match == null || match(message)))
                    return message;
            }
        }

        byte[] Read(int count)
        {
            var bytes = new byte[count];
            for (int read = 0; read < count;)
                read += stream.Read(bytes, read, count - read);
            return bytes;
        }

        /// <summary>
        /// Unlike Service.Sc, this one returns the output for assertions.
        /// </summary>
        public static (int code, string output) Sc(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public void Dispose()
        {
            // Waits at most 5 s for the server to stop before closing the connection.
            Server.Stop().Wait(5000);
            client.Close();
        }
    }
}
