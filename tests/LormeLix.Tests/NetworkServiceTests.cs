using LitJson;
using Receiver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebRtc.NET.Utils;
using Xunit;

namespace LormeLix.Tests
{
    public class NetworkServiceTests
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port. It is released before the caller binds it, so it is
        /// free only at the moment it is read.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Answers every request on a loopback port with the given body; the last request's body
        /// lands in Received.
        /// </summary>
        internal sealed class LocalServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public string Url { get; }
            public string Received { get; private set; }
            public int Requests { get; private set; }

            public LocalServer(string answer, int status = 200)
            {
                // HttpListener prefixes must end with "/". Each server gets its own port, so
                // servers in parallel tests do not share a prefix.
                Url = $"http://127.0.0.1:{FreePort()}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // Serves requests one at a time until Dispose closes the listener, which ends the
                // loop.
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        var context = await _listener.GetContextAsync();
                        using (var reader = new StreamReader(context.Request.InputStream))
                        {
                            // The body is stored before the response is sent, so once the client's
                            // call returns, Received holds that request's body.
                            Received = reader.ReadToEnd();
                        }
                        // Counts every request served, including repeated calls to the same URL.
                        Requests++;
                        context.Response.StatusCode = status;
                        byte[] body = Encoding.UTF8.GetBytes(answer);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }

        [Fact]
        public void HttpServiceServesSharedFileAndThumbnailAnd404()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, "a.jpg"), new byte[] { 1, 2, 3, 4 });
            File.WriteAllBytes(Path.Combine(dir, "a_thumb.png"), new byte[] { 9, 8 });
            var guid = Guid.NewGuid();
            // The tables are static and keyed by a fresh Guid, so entries left by other tests do
            // not collide. The values are file names relative to dir.
            HttpService.FileTable[guid] = "a.jpg";
            HttpService.ThumbnailTable[guid] = "a_thumb.png";
            // The test builds its URLs from this same value.
            Config.HttpServerPort = FreePort();
            HttpService.Start(dir, null, dir);
            try
            {
                using var client = new HttpClient();
                string url = $"http://127.0.0.1:{Config.HttpServerPort}";
                var media = client.GetAsync($"{url}/media/{guid}").Result;
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, media.Content.ReadAsByteArrayAsync().Result);
                Assert.Equal("image/jpeg", media.Content.Headers.ContentType.MediaType);
                Assert.Equal(new byte[] { 9, 8 }, client.GetByteArrayAsync($"{url}/thumbnail/{guid}").Result);
                // A Guid that was never registered must give 404.
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync($"{url}/media/{Guid.NewGuid()}").Result.StatusCode);
            }
            finally
            {
                // Stop runs even when an assertion above fails.
                HttpService.Stop();
            }
        }
    
        /// <summary>
        /// The receiver stand-in (stubs/Receiver) in this process, on 127.0.0.1 and free ports,
        /// with its printout kept.
        /// </summary>
        private sealed class StandIn : IDisposable
        {
            private readonly StringWriter _text = new StringWriter();
            private readonly TextWriter _output;

            public StandIn()
            {
                // The Synchronized wrapper serialises writes on itself. Printed locks the same
                // object, so it reads _text between writes.
                _output = TextWriter.Synchronized(_text);
                // Port 0 everywhere lets each port be chosen at start. Connect reads HostPort back
                // from Device.
                Device = new ReceiverDevice(new ReceiverOptions { HostPort = 0, DiscoveryPort = 0, HttpPort = 0, Probes = false, Output = _output });
                Device.Start();
            }

            public ReceiverDevice Device { get; }

            /// <summary>
            /// Polls 100 times at 50 ms, so it gives up after about 5 s and returns false.
            /// </summary>
            public bool Printed(string text)
            {
                for (int i = 0; i < 100; i++)
                {
                    lock (_output)
                    {
                        if (_text.ToString().Contains(text))
                        {
                            return true;
                        }
                    }
                    Thread.Sleep(50);
                }
                return false;
            }

            public void Dispose()
            {
                Device.Dispose();
            }
        }

        /// <summary>
        /// Connects a SocketClientService and answers the receiver's connectPassword as
        /// ServiceManager.OnClientReceive does without a password (SetClientInfo). Returns the
        /// lines received and the hostInfo.
        /// </summary>
        private static (SocketClientService, BlockingCollection<string>, JsonData) Connect(StandIn receiver)
        {
            var lines = new BlockingCollection<string>();
            var client = new SocketClientService("127.0.0.1", (ushort)receiver.Device.HostPort);
            client.OnConnect = (context, args) => { };
            client.OnConnectFail = (context, args) => lines.Add("connect failed: " + args);
            client.OnSend = (context, args) => { };
            client.OnServerDown = (context, args) => { };
            client.OnError = (context, args) => { };
            client.OnReceive = (context, args) =>
            {
                string msg = (string)args;
                lines.Add(msg);
                // Answers only when action is false. When it is true nothing is sent, and Connect
                // times out.
                if (msg.Contains("connectPassword") && !(bool)JsonMapper.ToObject(msg)["action"])
                {
                    context.Send(new JsonFactory().GetClientInfoJson(), SocketClientService.InfoType.ClientInfo);
                }
            };
            client.Start();

            // Each TryTake waits up to 5 s, so the wait restarts with every line received. Lines
            // taken before hostInfo are not put back into lines.
            while (lines.TryTake(out string line, 5000))
            {
                if (line.Contains("\"hostInfo\""))
                {
                    return (client, lines, JsonMapper.ToObject(line));
                }
            }
            // Reached when 5 s pass with no line at all.
            throw new TimeoutException("no hostInfo");
        }

        [Fact]
        public void SocketClientHandshakeGetsHostInfo()
        {
            using var receiver = new StandIn();
            var (client, lines, hostInfo) = Connect(receiver);

            Assert.Equal(9, (int)hostInfo["matchCode"]);
            Assert.Equal("127.0.0.1", hostInfo["clientIP"].ToString());
            client.Stop();
            // Waits for the receiver to log the disconnect, because Stop does not wait for it.
            Assert.True(receiver.Printed("127.0.0.1 leaves"));
        }

        [Fact]
        public async Task LogUploadPostsTheZippedLogs()
        {
            // Makes sure the log has at least one line before it is zipped.
            Log.srvlog.Info("[LogUploadPostsTheZippedLogs] a line to upload");
            using var server = new LocalServer("{}");
            // Config is static, so this points every later upload at this server until it is set
            // again.
            Config.ApiUrlProduction = server.Url;
            string referenceId = await LogUpload.Upload();

            Assert.NotNull(referenceId);
            JsonData sent = JsonMapper.ToObject(server.Received);
            Assert.Equal(referenceId, sent["unique_id"].ToString());
            Assert.Equal("application/zip", sent["content_type"].ToString());
            byte[] zip = Convert.FromBase64String(sent["log_file"].ToString());
            // size is the zip's byte count as a decimal string, e.g. a 1234-byte zip gives "1234".
            Assert.Equal(zip.Length.ToString(), sent["size"].ToString());
            using var archive = new ZipArchive(new MemoryStream(zip));
            Assert.Contains(archive.Entries, entry => entry.Name == "service.log");
        }

        [Fact]
        public async Task LogUploadRefusedByTheServerGivesNoReferenceId()
        {
            // A 500 status must make Upload return null.
            using var server = new LocalServer("{}", 500);
            Config.ApiUrlProduction = server.Url;
            Assert.Null(await LogUpload.Upload());
        }
    

        [Fact]
        public void WebRtcServiceOffersOnTheControlChannelAndAppliesTheAnswer()
        {
            // Plays the receiver's end of the control channel.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var client = new SocketClientService("127.0.0.1", (ushort)((IPEndPoint)server.LocalEndpoint).Port);
            Action<SocketClientService, object> none = (c, o) => { };
            client.OnConnect = client.OnConnectFail = client.OnSend = client.OnReceive = client.OnServerDown = client.OnError = none;
            client.Start();
            using var peer = server.AcceptTcpClient();
            // The client writes one message per line, so ReadLine yields whole messages.
            using var reader = new StreamReader(peer.GetStream());
            // The wait is capped at 5 s. Its result is not checked.
            SpinWait.SpinUntil(() => client.IsAvailable, 5000);
            try
            {
                var connected = new ManualResetEventSlim();
                var rtc = new WebRTCService { OnCreateOfferFinish = (s, d) => { }, OnConnected = (s, d) => connected.Set() };
                rtc.Start(client, "", 0, 0);

                JsonData offer = null, candidate = null;
                // Messages of other types are read and dropped until both an offer and a candidate
                // have arrived. Heartbeat lines are skipped because they are not JSON.
                while (offer == null || candidate == null)
                {
                    string line = reader.ReadLine();
                    if (line == Config.socketHi)
                    {
                        continue;
                    }
                    JsonData message = JsonMapper.ToObject(line);
                    if (message["type"].ToString() == "offer")
                    {
                        offer = message;
                    }
                    else if (message["type"].ToString() == "candidate")
                    {
                        candidate = message;
                    }
                }
                Assert.NotEmpty(offer["sdp"].ToString());
                Assert.True(candidate.ContainsKey("id") && candidate.ContainsKey("label") && candidate["candidate"].ToString() != "");

                // What ServiceManager does with the receiver's answer and candidate.
                var session = rtc.GetSession();
                session.WebRtc.OnOfferReply("answer", "v=0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\na=mid:0\r\n");
                session.WebRtc.AddIceCandidate("0", 0, "candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host");
                // Set through OnConnected once the answer and candidate are applied.
                Assert.True(connected.Wait(5000));
                Assert.True(session.WebRtc.PeerConnectionActive());

                rtc.StopAsync().Wait();
                Assert.False(session.IsConnect);
            }
            finally
            {
                client.Closing = true;
                server.Stop();
            }
        }
    
        [Fact]
        public void WebRtcServiceStopEndsASessionThatAFailureMarkedDisconnected()
        {
            // A client that is never started: nothing is sent.
            var client = new SocketClientService("127.0.0.1", 1);
            var disposed = new ManualResetEventSlim();
            var rtc = new WebRTCService { OnCreateOfferFinish = (s, d) => { }, OnDisposed = (s, d) => disposed.Set() };
            rtc.Start(client, "", 0, 0);
            var session = rtc.GetSession();
            var failed = new ManualResetEventSlim();
            // Subscribed before OnOfferReply so that the failure it raises is not missed.
            session.WebRtc.OnFailure += error => failed.Set();

            // An empty answer must raise OnFailure. Stop must still dispose the session
            // afterwards.
            session.WebRtc.OnOfferReply("answer", "");
            Assert.True(failed.Wait(5000));
            rtc.StopAsync().Wait();

            Assert.True(disposed.Wait(5000));
        }

        [Fact]
        public async Task WebServiceReadsTheOfferedUpdateAndNoneForAnotherCode()
        {
            using (var server = new LocalServer("{\"ResultCode\":\"9906\",\"getUpdateList\":{\"downloadLink\":\"http://127.0.0.1/u.msi\",\"versionName\":\"1.12.0\"}}"))
            {
                Config.WebUrlProduction = server.Url;
                Assert.True(await WebService.CheckRequestSuccess());
                // CheckRequestSuccess makes two requests here, and both get the same body.
                Assert.Equal(2, server.Requests);
                Assert.Equal((true, "http://127.0.0.1/u.msi", "1.12.0"), WebService.InstaShareInfo);
                Assert.True(WebService.InstaShareInfoCn.canUpdate);
            }
            using (var server = new LocalServer("{\"ResultCode\":\"9907\"}"))
            {
                Config.WebUrlProduction = server.Url;
                Assert.True(await WebService.CheckRequestSuccess());
                // A response with another code must reset the values from the first block rather
                // than keep them.
                Assert.Equal((false, "", ""), WebService.InstaShareInfo);
                Assert.False(WebService.InstaShareInfoCn.canUpdate);
            }
        }
    }
}
