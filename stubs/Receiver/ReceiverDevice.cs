// Stands in for the screen-sharing receiver device (the display that the program finds, connects
// to and casts to), on one machine. It answers:
// - the discovery announcement of UdpBroadcast and the network test's UDP commands on port 20002;
// - the TCP control channel on Config.hostPort (SocketClientService): "ack" to each "hi", the
//   connectPassword / clientInfo / hostInfo handshake, castRequest approval and control requests;
//   it prints each message it gets;
// - a media share, by fetching the URLs of playMedia from the program's HttpService;
// - the network test's probes: HTTP on Config.hostHttpPort, WebSocket on the video and BYOM ports,
//   plain TCP and UDP on the other scanned ports, where it can bind them.
// It carries no media: WebRTC and the TCP media streams stop at the ManagedConductor stand-in.
// It listens only on the address it is given and sends nothing but replies to the requester.
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp.Server;

namespace Receiver
{
    public class ReceiverDevice : IDisposable
    {
        private const string Hi = "hi";    // Config.socketHi
        private const string Ack = "ack";  // Config.socketAck
        private const int MatchCode = 9;   // Config.MatchCode

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly ReceiverOptions _options;
        private readonly string _uid;
        private readonly object _lock = new object();
        private readonly List<IDisposable> _sockets = new List<IDisposable>();
        private readonly List<int> _webSocketPorts = new List<int>();
        private readonly HashSet<string> _announcers = new HashSet<string>();
        private WebSocketSharp.Server.HttpServer _http;
        private TcpListener _control;
        private string _testClient;
        private string _downloadUuid;
        private byte[] _picture;
        private string _pictureType;
        private bool _stopped;

        public ReceiverDevice(ReceiverOptions options)
        {
            _options = options;
            _uid = "stand-in-" + Environment.MachineName.ToLowerInvariant();
        }

        /// <summary>The control channel's port once started.</summary>
        public int HostPort { get; private set; }

        /// <summary>The discovery and network-test command port once started, 0 if it could not be bound.</summary>
        public int DiscoveryPort { get; private set; }

        /// <summary>Binds every port; only the control channel must succeed, the rest are skipped with a note.</summary>
        public void Start()
        {
            _control = new TcpListener(_options.Address, _options.HostPort);
            _control.Start();
            HostPort = ((IPEndPoint)_control.LocalEndpoint).Port;
            _ = AcceptAsync(_control, client => Task.Run(() => ServeControl(client)));
            Print($"control channel on {_options.Address}:{HostPort}");
            if (_options.Address.AddressFamily == AddressFamily.InterNetwork && !_options.Address.Equals(IPAddress.Any))
            {
                Print($"pairing code {PairingCode(_options.Address)}");
            }

            DiscoveryPort = BindUdp(_options.DiscoveryPort);
            if (DiscoveryPort != 0)
            {
                Print($"discovery and network test commands on UDP {_options.Address}:{DiscoveryPort}");
            }

            if (_options.HttpPort != 0)
            {
                StartHttp();
            }

            if (_options.Probes)
            {
                StartProbes();
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _stopped = true;
            }
            _control?.Stop();
            List<IDisposable> sockets;
            lock (_lock)
            {
                sockets = _sockets.ToList();
            }
            foreach (IDisposable socket in sockets)
            {
                socket.Dispose();
            }
            if (_http != null && _http.IsListening)
            {
                _http.Stop();
            }
        }

        private void Print(string text)
        {
            lock (_lock)
            {
                _options.Output.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");
                _options.Output.Flush();
            }
        }

        #region Control channel

        /// <summary>Hands each accepted client to serve until the listener stops.</summary>
        private static async Task AcceptAsync(TcpListener listener, Action<TcpClient> serve)
        {
            try
            {
                while (true)
                {
                    serve(await listener.AcceptTcpClientAsync());
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Stopped.
            }
        }

        /// <summary>One client: UTF-8 JSON lines ending in "\n", as SocketClientService frames them.</summary>
        private void ServeControl(TcpClient client)
        {
            var remote = (IPEndPoint)client.Client.RemoteEndPoint;
            var local = (IPEndPoint)client.Client.LocalEndPoint;
            string clientIp = remote.Address.ToString();
            Print($"[control] {remote} connected");
            lock (_lock)
            {
                _sockets.Add(client);
            }

            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                void Send(JsonData message)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(message.ToJson() + "\n");
                    lock (stream)
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                void SendText(string text)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text + "\n");
                    lock (stream)
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                try
                {
                    // No password: the client answers with its clientInfo.
                    Send(Message("connectPassword", ("cmd", "authentication"), ("action", false)));

                    var reader = new StreamReader(stream, new UTF8Encoding(false));
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line == Hi)
                        {
                            SendText(Ack);
                            continue;
                        }
                        Print($"[control] {clientIp} > {line}");
                        try
                        {
                            HandleControl(line, clientIp, local.Address.ToString(), Send);
                        }
                        catch (Exception e) when (!(e is IOException || e is ObjectDisposedException))
                        {
                            // A message of an unexpected shape; the session goes on.
                            Print($"[control] not handled: {e.Message}");
                        }
                    }
                    Print($"[control] {remote} closed");
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    Print($"[control] {remote} dropped: {e.Message}");
                }
            }
        }

        private void HandleControl(string line, string clientIp, string localIp, Action<JsonData> send)
        {
            JsonData msg;
            try
            {
                msg = JsonMapper.ToObject(line);
            }
            catch (Exception)
            {
                Print("[control] not JSON, ignored");
                return;
            }

            string type = Field(msg, "type");
            string cmd = Field(msg, "cmd");
            string action = Field(msg, "action");
            switch (type)
            {
                case "clientInfo":
                    send(HostInfo(clientIp));
                    break;
                case "connectPassword" when cmd == "request":
                    // There is no password to check, so any one is right.
                    send(Message("connectPassword", ("cmd", "response"), ("result", "success")));
                    break;
                case "castRequest" when cmd == "request":
                    string preview = Field(msg, "url");
                    if (preview != "")
                    {
                        _ = FetchAsync("preview", preview, clientIp, true);
                    }
                    send(Message("castRequest", ("cmd", "response"), ("action", "approve")));
                    break;
                case "startCall":
                    // The client makes the WebRTC offer.
                    send(Message("ready"));
                    break;
                case "offer":
                    string offerSdp = Field(msg, "sdp");
                    send(Message("answer", ("sdp", Answer(offerSdp))));
                    // One host candidate of its own, so the client's peer connection completes.
                    string mid = offerSdp.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("a=mid:"))?.Substring(6) ?? "0";
                    send(Message("candidate", ("label", 0), ("id", mid), ("candidate", $"candidate:1 1 udp 2122260223 {localIp} 9 typ host")));
                    break;
                case "bye":
                    // The client waits for this before it starts another WebRTC session.
                    send(Message("webrtc", ("cmd", "close")));
                    break;
                case "playMedia" when msg.ContainsKey("data"):
                    _ = FetchMediaAsync(msg, clientIp);
                    break;
                case "screenshot":
                    send(Screenshot(msg, localIp));
                    break;
                case "hostController" when cmd == "transfer" && action == "request":
                    send(ControlApprove());
                    break;
                case "byom" when action == "start":
                    // It has no camera or microphone to lend.
                    send(Message("byom", ("action", "deny")));
                    break;
                case "connection" when cmd == "stop":
                    Print($"[control] {clientIp} leaves");
                    break;
            }
        }

        private JsonData HostInfo(string clientIp)
        {
            return Message("hostInfo",
                ("matchCode", MatchCode),
                ("buildModel", "stand-in"),
                ("ifpName", _options.Name),
                ("screenWidth", _options.ScreenWidth),
                ("screenHeight", _options.ScreenHeight),
                ("clientIP", clientIp),
                ("uid", _uid),
                // Not 1, so media URLs travel unencrypted.
                ("compatCode", 0),
                ("isSupportScreenshot", _options.HttpPort != 0));
        }

        /// <summary>Control handed over, with an empty client list: the stand-in tracks no other clients.</summary>
        private static JsonData ControlApprove()
        {
            JsonData message = Message("hostController",
                ("cmd", "transfer"), ("action", "approve"), ("mode", "floating"),
                ("mirrorConfirm", false), ("connectionWindow", false), ("ams", true), ("total", 0));
            var list = new JsonData();
            list.SetJsonType(JsonType.Array);
            message["data"] = new JsonData();
            message["data"]["list"] = list;
            return message;
        }

        /// <summary>The last picture it was shown, served from its HTTP port; without one the request fails.</summary>
        private JsonData Screenshot(JsonData request, string localIp)
        {
            JsonData message = Message("callback");
            message["callbackId"] = request.ContainsKey("callbackId") ? (int)request["callbackId"] : 0;
            lock (_lock)
            {
                if (_picture != null && _http != null)
                {
                    message["url"] = $"http://{localIp}:{_options.HttpPort}/screenshot/{Guid.NewGuid()}";
                }
            }
            return message;
        }

        /// <summary>An SDP answer that rejects every offered stream (port 0), since it carries no media.</summary>
        private static string Answer(string offer)
        {
            var answer = new StringBuilder("v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
            foreach (string line in offer.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("m=") && line.Split(' ').Length > 1)
                {
                    string[] parts = line.Substring(2).Split(' ');
                    parts[1] = "0";
                    answer.Append("m=").Append(string.Join(" ", parts)).Append("\r\n");
                    answer.Append("c=IN IP4 0.0.0.0\r\na=inactive\r\n");
                }
                else if (line.StartsWith("a=mid:"))
                {
                    answer.Append(line).Append("\r\n");
                }
            }
            return answer.ToString();
        }

        #endregion

        #region Media

        private async Task FetchMediaAsync(JsonData msg, string clientIp)
        {
            JsonData list = msg["data"]["list"];
            string mediaType = Field(msg, "mediaType");
            Print($"[media] {mediaType} share: {list.Count} item(s), page {Field(msg, "currentPartition")}/{Field(msg, "totalPartition")}, showing {Field(msg, "index")}");
            for (int i = 0; i < list.Count; i++)
            {
                string name = Field(list[i], "fileName");
                await FetchAsync($"{name} ({Field(list[i], "fileSize")})", Field(list[i], "url"), clientIp, mediaType == "image");
                await FetchAsync($"{name} thumbnail", Field(list[i], "thumbnail"), clientIp, false);
            }
        }

        /// <summary>
        /// GETs one URL and prints its size and type; returns the HTTP status, 0 when none came.
        /// Only the requester's own address is fetched from. A picture is kept as the next
        /// screenshot.
        /// </summary>
        private async Task<int> FetchAsync(string what, string url, string requesterIp, bool keep)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttp)
            {
                Print($"[media] {what}: no http URL ({url})");
                return 0;
            }
            if (!IPAddress.TryParse(uri.Host, out IPAddress host) || host.ToString() != requesterIp)
            {
                Print($"[media] {what}: {uri.Host} is not the requester's address {requesterIp}, not fetched");
                return 0;
            }

            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                {
                    string type = response.Content.Headers.ContentType?.MediaType ?? "no type";
                    keep = keep && response.IsSuccessStatusCode && type.StartsWith("image/");
                    // Only a kept picture is held in memory; anything else (a video) is counted.
                    var body = keep ? new MemoryStream() : Stream.Null;
                    long size = 0;
                    using (Stream content = await response.Content.ReadAsStreamAsync())
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await content.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            body.Write(buffer, 0, read);
                            size += read;
                        }
                    }
                    Print($"[media] {what}: GET {uri.AbsolutePath} -> {(int)response.StatusCode}, {size} bytes, {type}");
                    if (keep)
                    {
                        lock (_lock)
                        {
                            _picture = ((MemoryStream)body).ToArray();
                            _pictureType = type;
                        }
                    }
                    return (int)response.StatusCode;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException)
            {
                Print($"[media] {what}: GET {url} failed: {e.Message}");
                return 0;
            }
        }

        #endregion

        #region UDP: discovery and the network test

        /// <summary>Binds one UDP port on the address and answers on it; returns the port, or 0.</summary>
        private int BindUdp(int port)
        {
            UdpClient udp;
            try
            {
                udp = new UdpClient(new IPEndPoint(_options.Address, port));
            }
            catch (SocketException e)
            {
                Print($"UDP {port} not bound: {e.Message}");
                return 0;
            }
            lock (_lock)
            {
                _sockets.Add(udp);
            }
            _ = ReceiveUdpAsync(udp);
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        private async Task ReceiveUdpAsync(UdpClient udp)
        {
            int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udp.ReceiveAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // After Dispose this ends the loop; otherwise it is an ICMP "port
                    // unreachable" for an earlier reply, and listening goes on.
                    lock (_lock)
                    {
                        if (_stopped)
                        {
                            return;
                        }
                    }
                    continue;
                }

                JsonData reply = await HandleDatagramAsync(Encoding.UTF8.GetString(result.Buffer), result.RemoteEndPoint, port);
                if (reply != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJson());
                    try
                    {
                        await udp.SendAsync(bytes, bytes.Length, result.RemoteEndPoint);
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                    {
                        Print($"[udp {port}] reply to {result.RemoteEndPoint} failed: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// The announcement (one word sent three times) gets a discovery reply carrying this
        /// device's address; a JSON network-test command gets its answer, under the type it came with.
        /// </summary>
        private async Task<JsonData> HandleDatagramAsync(string text, IPEndPoint sender, int port)
        {
            string requesterIp = sender.Address.ToString();
            if (!text.StartsWith("{"))
            {
                string word = text.Substring(0, text.Length / 3);
                if (word.Length == 0 || text != word + word + word)
                {
                    return null;
                }
                bool first;
                lock (_lock)
                {
                    first = _announcers.Add(sender.ToString());
                }
                if (first)
                {
                    Print($"[discovery] {sender} searches; answered (further searches answered quietly)");
                }
                return Message(null, ("hostName", _options.Name), ("hostIp", AddressFor(sender.Address)), ("uid", _uid));
            }

            JsonData msg;
            try
            {
                msg = JsonMapper.ToObject(text);
            }
            catch (Exception)
            {
                return null;
            }
            Print($"[udp {port}] {sender} > {text}");

            string type = Field(msg, "type");
            switch (Field(msg, "action"))
            {
                case "start":
                    lock (_lock)
                    {
                        if (_testClient != null && _testClient != requesterIp)
                        {
                            return Message(type, ("action", "inuse"));
                        }
                        _testClient = requesterIp;
                    }
                    return Message(type, ("action", "ready"), ("clientIP", requesterIp));
                case "stop":
                    lock (_lock)
                    {
                        if (_testClient == requesterIp)
                        {
                            _testClient = null;
                        }
                    }
                    return null;
                case "syn":
                    return Message(type, ("port", port), ("action", "ack"));
                case "url_test" when !msg.ContainsKey("result"):
                    // The check is whether the client's HTTP port can be reached: any answer will do.
                    bool reached = await FetchAsync("url test", Field(msg, "url"), requesterIp, false) != 0;
                    return Message(type, ("action", "url_test"), ("result", reached ? "success" : "failed"));
                default:
                    return null;
            }
        }

        /// <summary>The address the requester reaches this device on.</summary>
        private string AddressFor(IPAddress requester)
        {
            if (!_options.Address.Equals(IPAddress.Any))
            {
                return _options.Address.ToString();
            }
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Connecting a UDP socket sends nothing; it only picks the route.
                probe.Connect(requester, 9);
                return ((IPEndPoint)probe.LocalEndPoint).Address.ToString();
            }
        }

        #endregion

        #region Network test probes

        private void StartHttp()
        {
            try
            {
                _http = new WebSocketSharp.Server.HttpServer(_options.Address, _options.HttpPort);
                _http.Log.Output = (data, file) => { };
                _http.OnGet += (sender, e) => ServeHttp(e);
                _http.Start();
                Print($"HTTP (network test download, screenshots) on {_options.Address}:{_options.HttpPort}");
            }
            catch (Exception e)
            {
                Print($"HTTP {_options.HttpPort} not started: {e.Message}");
                _http = null;
            }
        }

        /// <summary>GET /getuuid, then GET /android?uuid= for the download test; GET /screenshot/ for the last picture.</summary>
        private void ServeHttp(HttpRequestEventArgs e)
        {
            string path = e.Request.Url.AbsolutePath;
            Print($"[http] {e.Request.RemoteEndPoint} GET {e.Request.Url.PathAndQuery}");
            byte[] body;
            string type;
            lock (_lock)
            {
                if (path == "/getuuid")
                {
                    _downloadUuid = Guid.NewGuid().ToString();
                    body = Encoding.UTF8.GetBytes(_downloadUuid);
                    type = "text/plain";
                }
                else if (path == "/android" && _downloadUuid != null && e.Request.QueryString["uuid"] == _downloadUuid)
                {
                    // 16 MiB to time.
                    body = new byte[16 << 20];
                    new Random().NextBytes(body);
                    type = "application/octet-stream";
                }
                else if (path.StartsWith("/screenshot/") && _picture != null)
                {
                    body = _picture;
                    type = _pictureType;
                }
                else
                {
                    e.Response.StatusCode = 404;
                    return;
                }
            }
            e.Response.ContentType = type;
            e.Response.ContentLength64 = body.Length;
            e.Response.OutputStream.Write(body, 0, body.Length);
        }

        private void StartProbes()
        {
            foreach (int port in ReceiverOptions.WebSocketPorts)
            {
                try
                {
                    var listener = new TcpListener(_options.Address, port);
                    listener.Start();
                    lock (_lock)
                    {
                        _sockets.Add(new ListenerStop(listener));
                    }
                    _webSocketPorts.Add(port);
                    _ = AcceptAsync(listener, client => _ = ServeProbeAsync(client, port));
                }
                catch (SocketException e)
                {
                    Print($"WebSocket {port} not started: {e.Message}");
                }
            }

            foreach (int port in ReceiverOptions.TcpProbePorts)
            {
                try
                {
                    var listener = new TcpListener(_options.Address, port);
                    listener.Start();
                    lock (_lock)
                    {
                        _sockets.Add(new ListenerStop(listener));
                    }
                    _ = AcceptAsync(listener, client => client.Dispose());
                }
                catch (SocketException e)
                {
                    Print($"TCP {port} not bound: {e.Message}");
                }
            }

            int bound = ReceiverOptions.UdpProbePorts.Count(port => BindUdp(port) != 0);
            Print($"network test probes: WebSocket {string.Join(", ", _webSocketPorts)}; " +
                  $"TCP {string.Join(", ", ReceiverOptions.TcpProbePorts)} (where bound); {bound} UDP ports");
        }

        /// <summary>Answers the network test's "hi" with "ack"; prints what else arrives (Display's synchronization).</summary>
        private async Task ServeProbeAsync(TcpClient client, int port)
        {
            lock (_lock)
            {
                _sockets.Add(client);
            }
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    // The upgrade request, read a byte at a time so that nothing after it is taken.
                    var request = new StringBuilder();
                    var one = new byte[1];
                    while (!request.ToString().EndsWith("\r\n\r\n") && request.Length < 8192)
                    {
                        if (await stream.ReadAsync(one, 0, 1) == 0)
                        {
                            return;
                        }
                        request.Append((char)one[0]);
                    }
                    string key = request.ToString().Split("\r\n")
                        .Where(header => header.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                        .Select(header => header.Substring(header.IndexOf(':') + 1).Trim())
                        .FirstOrDefault();
                    if (key == null)
                    {
                        return;
                    }
                    string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                                                              $"Connection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
                    await stream.WriteAsync(response, 0, response.Length);

                    using (WebSocket socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)))
                    {
                        var buffer = new byte[64 * 1024];
                        var message = new MemoryStream();
                        while (true)
                        {
                            WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                                return;
                            }
                            message.Write(buffer, 0, result.Count);
                            if (!result.EndOfMessage)
                            {
                                continue;
                            }
                            bool isText = result.MessageType == WebSocketMessageType.Text;
                            string data = isText ? Encoding.UTF8.GetString(message.ToArray()) : null;
                            if (isText && data == Hi)
                            {
                                await socket.SendAsync(Encoding.UTF8.GetBytes(Ack), WebSocketMessageType.Text, true, CancellationToken.None);
                            }
                            else
                            {
                                Print($"[ws {port}] {(isText ? data : message.Length + " bytes")}");
                            }
                            message.SetLength(0);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is WebSocketException || e is ObjectDisposedException)
                {
                    // The client went away, or the stand-in stopped.
                }
            }
        }

        private class ListenerStop : IDisposable
        {
            private readonly TcpListener _listener;

            public ListenerStop(TcpListener listener)
            {
                _listener = listener;
            }

            public void Dispose()
            {
                _listener.Stop();
            }
        }

        #endregion

        /// <summary>
        /// The code a receiver shows for the user to type, in the program's encoding
        /// (Util.IpToShortCode): the address as one number in the mixed base 26 x 10^7 x 26,
        /// written as a letter, seven digits and a letter.
        /// </summary>
        private static string PairingCode(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            long value = ((long)bytes[0] << 24) | ((long)bytes[1] << 16) | ((long)bytes[2] << 8) | bytes[3];
            long first = value / 26 / 10000000;
            return $"{(char)('A' + first)}{value / 26 % 10000000:D7}{(char)('A' + value % 26)}";
        }

        private static string Field(JsonData json, string key)
        {
            return json.IsObject && json.ContainsKey(key) && json[key] != null ? json[key].ToString() : "";
        }

        /// <summary>A message object; with a null type it has no "type" key.</summary>
        private static JsonData Message(string type, params (string Key, object Value)[] fields)
        {
            var message = new JsonData();
            message.SetJsonType(JsonType.Object);
            if (type != null)
            {
                message["type"] = type;
            }
            foreach ((string key, object value) in fields)
            {
                message[key] = value is JsonData json ? json : new JsonData(value);
            }
            return message;
        }
    }
}
