/*
 * Runs the local back end for a browser-hosted UI. An HTTP listener on port 8000 serves files from
 * the working directory, and a TCP listener on 9013 does the WebSocket handshake and framing by
 * hand, carrying JSON messages shaped as {method, args} in both directions. Incoming connect
 * messages write a WireGuard-format config beside the executable and hand its path to Service,
 * while a once-a-second loop reconciles the shared tunnel field with the service state. Start
 * launches four loops on one CancellationTokenSource; TunnelLock guards tunnel and SendMessageLock
 * serialises writes to the shared client stream. App.OnStartup picks service mode or the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json.Linq;
using HeyRed.Mime;

namespace DS_Defender_VPN
{
    static class Server
    {
        const int HttpPort = 8000;
        const int WebSocketPort = 9013;

        static readonly HttpListener Http = new HttpListener { Prefixes = { $"http://localhost:{HttpPort}/" } };
        /// <summary>
        /// Bound to the loopback address. WebSocketMainLoop serves the clients accepted here one at
        /// a time.
        /// </summary>
        static readonly TcpListener WebSocket = new TcpListener(IPAddress.Parse("127.0.0.1"), WebSocketPort);
        static readonly Ringlogger Logger = null;
        /// <summary>
        /// The config lives next to the executable, not in the working directory. Its path also
        /// serves as the tunnel identifier handed to Service.Add, Remove and Exists.
        /// </summary>
        static readonly string TunnelConfigFilePath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "dsd-vpn.conf");

        static CancellationTokenSource cancellationTokenSource = null;
        static Task httpTask;
        static Task webSocketTask;
        static Task loggerTask;
        static Task tunnelTask;
        /// <summary>
        /// Holds the stream of the most recently accepted client. SendMessage writes here, and the
        /// field is not cleared when that client closes.
        /// </summary>
        static NetworkStream webSocketStream;
        /// <summary>
        /// Non-null while a tunnel is considered up, and then equal to TunnelConfigFilePath.
        /// Connect, Disconnect and CheckTunnelStatus change it under TunnelLock.
        /// </summary>
        static string tunnel;

        static object SendMessageLock = new object();
        static object TunnelLock = new object();

        static Server()
        {
            // Any previous log file is deleted first, so each GUI run starts a fresh ring log. If
            // the delete fails, for example because the file is in use, the error is ignored.
            var file = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "log.bin");
            try { File.Delete(file); } catch { }
            Logger = new Ringlogger(file, "GUI");
        }

        public static void Start()
        {
            // A second Start while the HTTP loop still runs does nothing. After Stop nulls
            // httpTask, or after that loop has ended, fresh tasks and a new token source are
            // created.
            if (httpTask != null && !httpTask.IsCompleted)
                return;

            // Must exist before the loops start, because each loop reads
            // cancellationTokenSource.Token on its first step.
            cancellationTokenSource = new CancellationTokenSource();
            httpTask = HttpMainLoop();
            webSocketTask = WebSocketMainLoop();
            loggerTask = LoggerMainLoop();
            tunnelTask = TunnelMainLoop();
        }

        public static async Task Stop()
        {
            // Tears down any tunnel before the null check, so it runs even if Start was never
            // called.
            Disconnect();

            if (cancellationTokenSource == null)
                return;

            cancellationTokenSource.Cancel();

            // Exceptions from the loops are swallowed, including the cancellation thrown by
            // Task.Delay. The listeners are stopped in finally so a later Start can bind the ports
            // again.
            try { await Task.WhenAll(httpTask, webSocketTask, loggerTask, tunnelTask); } catch { } finally { Http.Stop(); WebSocket.Stop(); httpTask = null; webSocketTask = null; loggerTask = null; cancellationTokenSource = null; }
        }

        #region Http

        private static async Task HttpMainLoop()
        {
            Http.Start();

            while (true)
            {
                // GetContextAsync takes no token. Racing it against this completion source, which
                // cancellation completes, is what lets the loop exit on Stop.
                TaskCompletionSource<HttpListenerContext> cancelSource = new TaskCompletionSource<HttpListenerContext>();
                CancellationTokenRegistration cancelRegistration = cancellationTokenSource.Token.Register(() => cancelSource.TrySetCanceled());

                try
                {
                    Task<HttpListenerContext> getContextTask = Http.GetContextAsync();

                    if ((await Task.WhenAny(getContextTask, cancelSource.Task)) == getContextTask)
                    {
                        // Disposed as soon as a request arrives, so a registration never outlives
                        // its iteration.
                        cancelRegistration.Dispose();
                        HttpListenerContext context = await getContextTask;
                        // Requests are handled one at a time: the next GetContextAsync starts only
                        // after this one is answered.
                        await ProcessRequest(context);
                        cancelSource.TrySetResult(context);
                    }
                    else
                    {
                        break;
                    }
                }
                catch (HttpListenerException e)
                {
                    // A listener error ends the loop; one is raised, for instance, when Http.Stop
                    // runs during a wait. Any other exception is ignored and the loop keeps
                    // accepting requests.
                    Logger.Write($"Exception: {e.Message}");
                    break;
                }
                catch { }
            }
        }

        /// <summary>
        /// Only GET is routed. Any other method, or a path GetAsync cannot find, gets a JSON 404,
        /// and any exception gets a JSON 500. Disposing the response sends it.
        /// </summary>
        static async Task ProcessRequest(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                try
                {
                    bool handled = false;
                    switch (context.Request.HttpMethod)
                    {
                        case "GET": handled = await GetAsync(context); break;
                    }

                    if (!handled)
                    {
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        response.ContentType = "application/json";

                        var buffer = Encoding.UTF8.GetBytes("{\"statusCode\": 404, \"message\": \"Not Found\"}");
                        response.ContentLength64 = buffer.Length;
                        response.OutputStream.Write(buffer, 0, buffer.Length);
                    }
                }
                catch (Exception)
                {
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    response.ContentType = "application/json";

                    var buffer = Encoding.UTF8.GetBytes("{\"statusCode\": 500, \"message\": \"Internal Server Error\"}");
                    response.ContentLength64 = buffer.Length;
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                }
            }
        }

        static async Task<bool> GetAsync(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            // A path ending in a slash gets index.html, so /html/ maps to /html/index.html.
            if (path.EndsWith("/"))
                path += "index.html";

            // A path without an extension gets .html appended, so /html/settings is looked up as
            // /html/settings.html, while /app.js is left as is.
            if (!File.Exists(path) && !Path.HasExtension(path))
                path += ".html";

            // Returning false makes ProcessRequest answer 404.
            if (!File.Exists(Directory.GetCurrentDirectory() + path))
                return false;

            byte[] buffer;
            string fileName;

            using (FileStream fileStream = File.Open(Directory.GetCurrentDirectory() + path, FileMode.Open))
            {
                fileName = fileStream.Name;
                // The whole file is read into memory so ContentLength64 can be set before the body
                // is written.
                buffer = new byte[fileStream.Length];

                await fileStream.ReadAsync(buffer, 0, (int)fileStream.Length);
            }

            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.OK;
            // The content type comes from the file name's extension through MimeTypesMap.
            response.ContentType = MimeTypesMap.GetMimeType(fileName);
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);

            return true;
        }

        #endregion

        #region WebSocket

        private static Task WebSocketMainLoop()
        {
            // Runs synchronously on a pool thread. It serves one client until that client closes,
            // then accepts the next, so at most one client is connected at a time.
            return Task.Run(() =>
            {
                WebSocket.Start();
                // Stopping the listener on cancel makes a blocked AcceptTcpClient throw and end
                // the task. The loop condition alone would never be rechecked while Accept is
                // waiting.
                cancellationTokenSource.Token.Register(WebSocket.Stop);

                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    var tcpClient = WebSocket.AcceptTcpClient();
                    // Published before the handshake, so SendMessage from other loops can reach
                    // this client as soon as it exists.
                    webSocketStream = tcpClient.GetStream();
                    var received = new List<byte>();

                    while (!cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        if (!webSocketStream.DataAvailable)
                        {
                            // With no data waiting, a readable poll combined with zero available
                            // bytes means the peer has closed. Otherwise the loop spins again at
                            // once, without any delay.
                            if (tcpClient.Client.Poll(0, SelectMode.SelectRead) && tcpClient.Available == 0)
                                break;
                            continue;
                        }

                        // Takes whatever bytes have arrived so far, which may be part of a frame
                        // or several frames.
                        byte[] bytes = new byte[tcpClient.Available];
                        webSocketStream.Read(bytes, 0, bytes.Length);
                        var s = Encoding.UTF8.GetString(bytes);

                        // Any chunk starting with GET is treated as the HTTP upgrade request. If
                        // the handshake is refused, the client is dropped.
                        if (Regex.IsMatch(s, "^GET", RegexOptions.IgnoreCase))
                        {
                            if (!Handshake(s, webSocketStream))
                                break;
                        }
                        else
                        {
                            // Bytes accumulate across reads. Decode pops whole frames off the
                            // front and returns null once what remains is incomplete, which ends
                            // this inner loop until more data arrives.
                            received.AddRange(bytes);
                            for (JObject message; (message = Decode(received)) != null;)
                                ProcessRequest(message);
                        }
                    }

                    tcpClient.Close();
                }
            });
        }

        private static JObject ToJObject(Dictionary<string, object> dictionary)
        {
            var jo = new JObject();

            foreach (string key in dictionary.Keys)
                jo[key] = ToJToken(dictionary[key]);

            return jo;
        }

        private static JArray ToJArray(List<object> array)
        {
            var ja = new JArray();

            foreach (var obj in array)
                ja.Add(ToJToken(obj));

            return ja;
        }

        /// <summary>
        /// Recursively turns nested List&lt;object&gt; into JArray and Dictionary&lt;string,
        /// object&gt; into JObject. Every other value, null included, is wrapped as a JValue.
        /// </summary>
        private static JToken ToJToken(object obj)
        {
            if (obj is List<object>)
                return ToJArray(obj as List<object>);
            else if (obj is Dictionary<string, object>)
                return ToJObject(obj as Dictionary<string, object>);
            else
                return new JValue(obj);
        }

        private static void SendMessage(string name, Dictionary<string, object> args)
        {
            // The lock stops frames from different senders interleaving on the stream. Senders
            // include the socket loop, the tunnel loop, and the continuations of the purchase and
            // product requests.
            lock (SendMessageLock)
            {
                var message = new JObject();

                message["method"] = name;
                message["args"] = ToJToken(args);

                byte[] messageBytes = Encode(message);
                webSocketStream.Write(messageBytes, 0, messageBytes.Length);
            }
        }

        /// <summary>
        /// Derives the preshared key deterministically from device data. The UTF-8 string
        /// id_ipaddress_publickey is SHA-256 hashed, and the 32-byte digest Base64-encodes to 44
        /// characters. A missing field contributes an empty string.
        /// </summary>
        private static string PreSharedKey(JObject wireguard)
        {
            byte[] hashBytes;
            using (SHA256 sha256 = SHA256.Create())
            {
                hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(wireguard["id"]?.ToString() + "_" + wireguard["ip_address"]?.ToString() + "_" + wireguard["public_key"]?.ToString()));
            }

            return Convert.ToBase64String(hashBytes);
        }
        private static void Connect(JObject server, JObject wireguard)
        {
            // Both checks run under TunnelLock. A connect while a tunnel exists is therefore
            // ignored, and connect and disconnect cannot interleave.
            lock (TunnelLock)
            {
                if (server == null || wireguard == null)
                    return;

                if (tunnel != null)
                    return;

                // tunnel is set, and status 2 is reported, before the config is written or the
                // service is added.
                tunnel = TunnelConfigFilePath;

                SendConnectionStatus();

                string config =
                    "[Interface]\r\n" +
                    "Address = " + wireguard["ip_address"]?.ToString() + "/24\r\n" +
                    "DNS = " + server["dns"]?.ToString() + "\r\n" +
                    "ListenPort = 49358\r\n" +
                    "PrivateKey = " + wireguard["private_key"]?.ToString() + "\r\n" +

                    "[Peer]\r\n" +
                    "AllowedIPs = 0.0.0.0/0\r\n" +
                    "Endpoint = " + server["address"]?.ToString() + ":" + server["port"]?.ToString() + "\r\n" +
                    "PersistentKeepalive = 25\r\n" +
                    "PublicKey = " + server["public_key"]?.ToString() + "\r\n" +
                    "PresharedKey = " + PreSharedKey(wireguard) + "\r\n"
                ;

                // Overwrites any earlier config at the same path.
                File.WriteAllText(tunnel, config);

                Service.Add(tunnel);
            }
        }

        private static void Disconnect()
        {
            // Does nothing when no tunnel is set. CheckTunnelStatus calls this while already
            // holding TunnelLock; that works because Monitor locks are reentrant on the same
            // thread.
            lock (TunnelLock)
            {
                if (tunnel != null)
                {
                    Service.Remove(tunnel);
                    tunnel = null;
                    SendConnectionStatus();
                }
            }
        }

        private static void SendConnectionStatus()
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            // Sends 2 while tunnel is set and 0 otherwise; no other status value is sent here.
            args["status"] = tunnel == null ? 0 : 2;
            SendMessage("updateConnectionStatus", args);
        }

        private static void SendDeviceProperties()
        {
            var cultureInfo = CultureInfo.CurrentUICulture;
            var regionInfo = RegionInfo.CurrentRegion;

            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            Dictionary<string, object> args = new Dictionary<string, object>();
            args["udid"] = App.UUID;
            args["type"] = "PC";
            args["model"] = GetModel();
            args["version"] = Environment.OSVersion.VersionString;
            args["language"] = cultureInfo.TwoLetterISOLanguageName;
            args["country"] = regionInfo.TwoLetterISORegionName;
            args["app_version"] = version.Major + "." + version.Minor + "." + version.Build + " (" + version.Revision + ")";

            SendMessage("updateDeviceProperties", args);
        }

        private static string GetModel()
        {
            string model = "";
            var query = new SelectQuery("Select * from Win32_ComputerSystem");
            using (var searcher = new ManagementObjectSearcher(query))
            {
                // Only the first Win32_ComputerSystem instance is used, formatted as "Manufacturer
                // - Model". If WMI returns none, the result is an empty string.
                foreach (ManagementObject mo in searcher.Get())
                {
                    mo.Get();
                    model = mo["Manufacturer"]?.ToString() + " - " + mo["Model"]?.ToString();
                    break;
                }
            }
            return model;
        }

        private static void SendUpdateFreeQuota()
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            // Sent with an empty args object.
            SendMessage("updateFreeQuota", args);
        }

        static async Task SendUpdatePurchase(string productId)
        {
            // The reply is sent only after StripeUtil.Subscribe completes. Callers do not await
            // this method, so the message loop moves on meanwhile.
            SendMessage("updatePurchase", await StripeUtil.Subscribe(productId, new string[] { "card" }));
        }


        static async Task SendUpdateProductsInfoAsync()
        {
            SendMessage("updateProductsInfo", await StripeUtil.PriceList());
        }

        private static void DoAction(string type)
        {
            if ("manageSubscription".Equals(type))
            {
                StripeUtil.ManageSubscription();
            }
            else
            {
                Logger.Write($"Unknown action type: {type}");
            }
        }

        private static void ProcessRequest(JObject message)
        {
            JToken method = message["method"];
            // A message without a string method is dropped. This includes the empty objects Decode
            // returns for non-text frames.
            if (method == null || !method.Type.Equals(JTokenType.String))
                return;

            JObject args = message["args"] as JObject;

            switch (method.ToString())
            {
                case "connect":
                    {
                        // The null-conditional chain lets a connect with missing args, server or
                        // device reach Connect with nulls, and Connect then returns without
                        // change.
                        JObject server = args?["server"] as JObject;
                        JObject device = args?["device"] as JObject;
                        JObject wireguard = device?["wireguard"] as JObject;
                        Connect(server, wireguard);
                    }
                    break;
                case "disconnect":
                    {
                        Disconnect();
                    }
                    break;
                case "requestConnectionStatus":
                    SendConnectionStatus();
                    break;
                case "requestDeviceProperties":
                    SendDeviceProperties();
                    break;
                case "engineReady":
                    // Accepted and ignored.
                    break;
                case "log":
                    {
                        Logger.Write(args["log"].ToString());
                    }
                    break;
                case "link":
                    {
                        string link = args["link"].ToString();
                        // Only absolute http, https and mailto links are passed to Process.Start;
                        // anything else is silently dropped.
                        if (Uri.TryCreate(link, UriKind.Absolute, out Uri uri) &&
                            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
                            Process.Start(link);
                    }
                    break;
                case "requestPurchase":
                    {
                        // Not awaited, so the WebSocket loop keeps reading while the purchase
                        // reply is fetched.
                        SendUpdatePurchase(args["productId"].ToString());
                    }
                    break;
                case "requestProductsInfo":
                    {
                        // Not awaited either; the products reply arrives later through
                        // SendMessage.
                        SendUpdateProductsInfoAsync();
                    }
                    break;
                case "requestAction":
                    {
                        DoAction(args["type"].ToString());
                    }
                    break;
                default:
                    {
                        // Unknown methods are logged but not answered.
                        Logger.Write("Unknwon: " + method);
                    }
                    break;
            }
        }
        private static bool Handshake(string data, NetworkStream stream)
        {
            // Refuses the upgrade unless the Origin header exactly equals the HTTP server's
            // origin. A request with no Origin header yields an empty match and is refused too.
            if (Regex.Match(data, "Origin: (.*)").Groups[1].Value.Trim() != $"http://localhost:{HttpPort}")
                return false;

            // The Sec-WebSocket-Accept value is the client's key plus the WebSocket protocol's
            // fixed GUID, SHA-1 hashed and then Base64-encoded.
            string swk = Regex.Match(data, "Sec-WebSocket-Key: (.*)").Groups[1].Value.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            string swka = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(swk)));

            Byte[] swkaBytes = Encoding.UTF8.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Connection: Upgrade\r\n" +
                "Upgrade: websocket\r\n" +
                "Sec-WebSocket-Accept: " + swka + "\r\n\r\n");

            stream.Write(swkaBytes, 0, swkaBytes.Length);
            return true;
        }

        // Takes the first frame off the bytes received and gives its message, empty but for a text frame; null while the frame is not all here.
        private static JObject Decode(List<byte> bytes)
        {
            if (bytes.Count < 2)
                return null;

            bool fin = (bytes[0] & 0b10000000) != 0,
                mask = (bytes[1] & 0b10000000) != 0; // must be true, "All messages from the client to the server have this bit set"

            int opcode = bytes[0] & 0b00001111, // expecting 1 - text message
                msglen = bytes[1] & 127, // & 0111 1111
                offset = 2;

            // A length of 126 means a 16-bit big-endian length in bytes 2-3; 127 means a 64-bit
            // one in bytes 2-9. The bytes are reversed for BitConverter on a little-endian
            // machine. Example: 0x81 0xFE 0x01 0x00 gives 256. If those bytes have not arrived
            // yet, the computed length exceeds the count and null is returned.
            if (msglen == 126 && bytes.Count >= 4)
            {
                msglen = BitConverter.ToUInt16(new byte[] { bytes[3], bytes[2] }, 0);
                offset = 4;
            }
            else if (msglen == 127 && bytes.Count >= 10)
            {
                msglen = (int)BitConverter.ToUInt64(new byte[] { bytes[9], bytes[8], bytes[7], bytes[6], bytes[5], bytes[4], bytes[3], bytes[2] }, 0);
                offset = 10;
            }

            // Example: a masked 5-byte text frame needs 2 + 4 + 5 = 11 bytes.
            int length = offset + (mask ? 4 : 0) + msglen;
            if (bytes.Count < length)
                return null;

            var message = new JObject();
            // Frames that are empty, unmasked or not text are consumed but yield an empty JObject.
            // It has no method, so ProcessRequest ignores it.
            if (msglen != 0 & mask & opcode == 1)
            {
                byte[] decoded = new byte[msglen];
                byte[] masks = new byte[] { bytes[offset], bytes[offset + 1], bytes[offset + 2], bytes[offset + 3] };
                offset += 4;

                // Unmasking XORs each payload byte with mask byte i mod 4.
                for (int i = 0; i < msglen; ++i)
                    decoded[i] = (byte)(bytes[offset + i] ^ masks[i % 4]);

                // JObject.Parse throws if the payload is not a JSON object.
                message = JObject.Parse(Encoding.UTF8.GetString(decoded));
            }
            // Removes exactly this frame, so any following frame is next in line.
            bytes.RemoveRange(0, length);
            return message;
        }
        /// <summary>
        /// Builds one unmasked server-to-client text frame. Example: a 300-byte payload gets the
        /// header 0x81 126 0x01 0x2C followed by the payload.
        /// </summary>
        private static byte[] Encode(JObject message)
        {
            // Get the data
            byte[] messageBytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));

            // Get the frame info
            int bytesCount = 0;
            byte[] frame = new byte[10];

            // byte 1: 1 bit FIN                   - indicates will be full message
            //       + 3 bit RSV1, RSV2, RSV3,     - left as 0 (reserved bits)
            //       + 4 bit opcode                - 1 means text as message
            frame[0] = 129; // 1000 0001

            if (messageBytes.Length <= 125)
            {
                // Set whole message
                frame[1] = (byte)messageBytes.Length;
                bytesCount = 2;
            }
            else if (messageBytes.Length >= 126 && messageBytes.Length <= 65535)
            {
                // Set message first block
                frame[1] = 126;
                int len = messageBytes.Length;
                frame[2] = (byte)((len >> 8) & 255);
                frame[3] = (byte)(len & 255);
                bytesCount = 4;
            }
            else
            {
                // Payloads over 65535 bytes use the 8-byte length. Because len is an int, the top
                // four of those bytes are always zero.
                frame[1] = 127;
                int len = messageBytes.Length;
                frame[2] = 0;
                frame[3] = 0;
                frame[4] = 0;
                frame[5] = 0;
                frame[6] = (byte)((len >> 24) & 255);
                frame[7] = (byte)((len >> 16) & 255);
                frame[8] = (byte)((len >> 8) & 255);
                frame[9] = (byte)(len & 255);
                bytesCount = 10;
            }

            // Construct the block
            byte[] block = new byte[bytesCount + messageBytes.Length];

            for (int i = 0; i < bytesCount; i++)
                block[i] = frame[i];

            for (int i = 0; i < messageBytes.Length; i++)
                block[bytesCount + i] = messageBytes[i];

            return block;
        }
        #endregion

        #region Logger

        static async Task LoggerMainLoop()
        {
            // FollowFromCursor advances cursor by ref, so each pass copies to the debug output
            // only the lines added since the last pass.
            uint cursor = Ringlogger.CursorAll;

            while (!cancellationTokenSource.Token.IsCancellationRequested)
            {
                List<string> lines = Logger.FollowFromCursor(ref cursor);
                foreach (var line in lines)
                    Debug.WriteLine(line);

                // The delay throws when cancelled, which ends the loop. Stop's WhenAll absorbs
                // that exception.
                await Task.Delay(300, cancellationTokenSource.Token);
            }
        }
        #endregion

        #region Tunnel

        static async Task TunnelMainLoop()
        {
            // Counts one-second ticks for MonitorTunnel.
            var frame = 0;
            while (!cancellationTokenSource.Token.IsCancellationRequested)
            {
                CheckTunnelStatus();
                frame = MonitorTunnel(frame);
                await Task.Delay(1000, cancellationTokenSource.Token);
            }
        }

        static void CheckTunnelStatus()
        {
            lock (TunnelLock)
            {
                bool connected = tunnel != null;
                bool serviceExists = Service.Exists(TunnelConfigFilePath);

                // Reconciles the tunnel field with the real service state. A service present while
                // tunnel is null is adopted and status 2 sent; a tunnel set with its service gone
                // goes through Disconnect. Nothing happens before a WebSocket client exists, since
                // both branches send a message.
                if (connected != serviceExists && webSocketStream != null)
                {
                    if (serviceExists)
                    {
                        tunnel = TunnelConfigFilePath;
                        SendConnectionStatus();
                    }
                    else
                    {
                        Disconnect();
                    }
                }
            }
        }

        static int MonitorTunnel(int frame)
        {
            // Resets the counter to 0 whenever there is no tunnel, so the next connect sends a
            // quota update on its first tick.
            if (tunnel == null || webSocketStream == null)
                return 0;

                // Sends on ticks 0, 120, 240 and so on. With the one-second delay, that is about
                // every two minutes while connected.
                if (frame % 120 == 0)
                    SendUpdateFreeQuota();

            return frame + 1;
        }

        #endregion
    }
    public partial class App : Application
    {
        public static string UUID
        {
            get
            {
                // Queried through WMI on every get, keeping the value of the last instance
                // returned. Any WMI failure leaves "unknown".
                string uuid = "unknown";
                try
                {
                    ManagementScope scope = new ManagementScope(@"\\localhost\root\CIMV2");
                    scope.Connect();

                    ObjectQuery query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                    foreach (ManagementObject wmi in searcher.Get())
                        uuid = wmi["UUID"].ToString();
                }
                catch { }
                return uuid;
            }
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Given /service and a config path as the first two arguments, the process only calls
            // Service.Run on that path and skips CEF, the server and the window.
            if (e.Args.Length >= 2 && e.Args[0] == "/service")
            {
                var configPath = e.Args[1];
                Service.Run(configPath);
                return;
            }

            StripeUtil.Init(false);

            CefSettings cefSettings = new CefSettings();
            // The CEF cache sits in a hidden .cache folder next to the executable, and session
            // cookies persist across runs.
            cefSettings.CachePath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), ".cache");
            cefSettings.PersistSessionCookies = true;

            var dirInfo = Directory.Exists(cefSettings.CachePath) ? new DirectoryInfo(cefSettings.CachePath) : Directory.CreateDirectory(cefSettings.CachePath);
            if (dirInfo != null)
                dirInfo.Attributes |= FileAttributes.Hidden;

            // Must run before any ChromiumWebBrowser is created, so it comes before the window.
            Cef.Initialize(cefSettings);

            // The handler is async void, so application exit does not wait for Stop to finish.
            Exit += async (object c, ExitEventArgs args) =>
            {
                await Server.Stop();
            };

            // HttpMainLoop calls Http.Start before its first await, so the listener is already up
            // when Start returns and the window navigates to it.
            Server.Start();

            MainWindow mainWindow = new MainWindow("http://localhost:8000/html/");
            mainWindow.Show();
        }
    }
}
