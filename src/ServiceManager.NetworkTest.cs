/*
 * Runs a network test against one host chosen by IP address. The steps are a UDP start handshake,
 * a ping series, a timed HTTP download, and reachability probes over TCP, UDP, broadcast, mDNS,
 * HTTP, WebSocket and Wi-Fi Direct. SearchForNetworkTest waits for the host's "ready" reply and
 * then launches StartNetworkTest, which runs Ping, Download and ScanPorts in that order and sends
 * the stop message in its finally block. StopNetworkTest cancels the shared _testTokenSource, and
 * the stages poll it and throw OperationCanceledException to end the run. TestCount is the shared
 * progress counter that every stage advances.
 */
using LormeLix;
using log4net;
using LitJson;
using Makaretu.Dns;
using NativeWifi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public partial class ServiceManager : Notifier
    {
        /// <summary>
        /// Replies collected by Ping for the average round-trip time; a new list is created on each
        /// Ping run.
        /// </summary>
        private List<PingReply> _pingReplyList;
        /// <summary>
        /// Filled from the "miraIdentifier" key of the host's ready reply and cleared by
        /// StopNetworkTest; WiFiDirectScanTest fails its check when this is empty.
        /// </summary>
        private string _testMiraIdentifer = string.Empty;
        /// <summary>
        /// Cancellation for the current run: StartNetworkTest replaces it, StopNetworkTest cancels
        /// it, Ping and PortTest poll it, and Download registers the WebClient cancel on it.
        /// </summary>
        private CancellationTokenSource _testTokenSource = new CancellationTokenSource();

        #region Test Start

        public void DisposeAudioManager()
        {
            // The null-conditional call makes this a no-op when no audio manager exists.
            _audioManager?.Dispose();
        }
        /// <summary>
        /// Returns Success on a "ready" reply, Fail on "inuse" or any other action, and Timeout
        /// when no usable reply arrives in time. On Timeout and "inuse" it sends the stop message
        /// first. On "ready" the test is started but not awaited.
        /// </summary>
        public async Task<NetworkTestSearchResult> SearchForNetworkTest(string ip)
        {

            // Binding the local udpBroadcastPort is what lets the host's reply to that port arrive
            // on this client; if the bind fails, the exception leaves this method.
            using (UdpClient udpClient = new UdpClient(Config.udpBroadcastPort))
            {
                string json = new JsonFactory().GetNetworkTestStartJson();
                byte[] data = Encoding.UTF8.GetBytes(json);
                await udpClient.SendAsync(data, data.Length, new IPEndPoint(IPAddress.Parse(ip), Config.udpBroadcastPort));
                Log.srvlog.Debug($"[SearchForNetworkTest] send {json}");
                // Overall deadline for the exchange. Each single wait below is also
                // TestCommandTimeout long, so a silent host ends in the else branch, while this
                // check bounds a run of unparseable or unrelated datagrams. Example: with a 3000
                // ms timeout and junk arriving every 1000 ms, the fourth loop pass sees more than
                // 3000 ms elapsed and returns Timeout.
                DateTime startTime = DateTime.Now;
                while (true)
                {
                    TimeSpan diff = DateTime.Now - startTime;
                    if (diff.TotalMilliseconds > Config.TestCommandTimeout)
                    {
                        Log.srvlog.Debug("[NetworkTest] start command timeout");
                        udpClient.Close();
                        await StopNetworkTest(ip);
                        return NetworkTestSearchResult.Timeout;
                    }
                    
                    var reseiveTask = udpClient.ReceiveAsync();                
                    // WhenAny does not cancel the pending receive; on timeout the client is closed
                    // instead.
                    await Task.WhenAny(reseiveTask, Task.Delay(Config.TestCommandTimeout));

                    if (reseiveTask.IsCompleted)
                    {                 

                        string buffer = Encoding.UTF8.GetString(reseiveTask.Result.Buffer);
                        JsonData jsonObject = new JsonData();
                        try
                        {
                            Log.srvlog.Debug($"[NetworkTest] Receive Json: {buffer}");
                            jsonObject = JsonMapper.ToObject(buffer);
                        }
                        catch (Exception)
                        {
                            Log.srvlog.Error($"[NetworkTest] JsonMapper ToObject Error: {buffer}");
                            // A malformed datagram is only logged; the loop keeps waiting until
                            // the deadline.
                            continue;
                        }

                        // Datagrams without this type and an action fall through and the loop
                        // waits again.
                        if (jsonObject.ContainsKey("type") && jsonObject["type"].ToString() == "instashare2_network_test" && jsonObject.ContainsKey("action"))
                        {
                            switch (jsonObject["action"].ToString())
                            {
                                case "ready":
                                    if (jsonObject.ContainsKey("clientIP"))
                                    {
                                        // Stores the clientIP value reported by the host, or an
                                        // empty string when the reply has none.
                                        Util.TestIPByHost = jsonObject["clientIP"].ToString();
                                    }
                                    else
                                    {
                                        Util.TestIPByHost = string.Empty;
                                    }

                                    if (jsonObject.ContainsKey("miraIdentifier"))
                                    {
                                        _testMiraIdentifer = jsonObject["miraIdentifier"].ToString();
                                        Log.srvlog.Info($"[miracast] Util.TestMiraIdentifier: {_testMiraIdentifer}");
                                    }
                                    else
                                    {
                                        _testMiraIdentifer = string.Empty;
                                    }

                                    // StartNetworkTest is async void, so Success returns at once
                                    // while the test runs on; that method's own finally sends the
                                    // stop message.
                                    StartNetworkTest(ip);
                                    return NetworkTestSearchResult.Success;

                                // A busy host still gets the stop message, which also restarts
                                // local broadcast and Bonjour.
                                case "inuse":
                                    Log.srvlog.Debug("[NetworkTest] Host is inuse.");
                                    udpClient.Close();
                                    await StopNetworkTest(ip);
                                    return NetworkTestSearchResult.Fail;

                                // An unknown action returns Fail without sending the stop message.
                                default:
                                    return NetworkTestSearchResult.Fail;
                            }
                        }
                    }
                    else
                    {
                        Log.srvlog.Debug("[NetworkTest] start command timeout reseiveTask Is Not Completed");
                        udpClient.Close();
                        await StopNetworkTest(ip);
                        return NetworkTestSearchResult.Timeout;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the stages strictly in order, setting TestType before each and switching the main
        /// window's page between them. Cancellation from any stage lands in the catch block. The
        /// finally block sends the stop message after a normal finish as well as after a cancel.
        /// </summary>
        private async void StartNetworkTest(string ip)
        {
            TestIp = ip;
            // The display name comes from the first HostList entry whose IPv4 matches; it is empty
            // when there is none.
            IEnumerable<Host> hosts = HostList.Where(host => host.IPv4 == ip);
            if (hosts.Count() > 0)
            {
                TestName = hosts.First().Name;
            }
            else
            {
                TestName = "";
            }

            // Progress restarts at zero; Ping, Download and PortTest all build on this value.
            TestCount = 0;

            // A fresh source is needed because StopNetworkTest cancels the previous one, and a
            // cancelled source would end this run at the first check.
            _testTokenSource = new CancellationTokenSource();
            try
            {
                TestType = TestType.Ping;
                await Ping(ip);

                TestType = TestType.Download;
                (Application.Current.MainWindow as MainWindow).ShowDownloadTest();
                await Download(ip);

                (Application.Current.MainWindow as MainWindow).ShowScanPortTest();
                TestType = TestType.ScanPorts;
                await ScanPorts(ip);

                (Application.Current.MainWindow as MainWindow).ShowTestResult();
            }
            catch (OperationCanceledException)
            {
                Log.srvlog.Debug("[NetworkTest] Test is cancelled.");
            }
            finally
            {
                await StopNetworkTest(ip);
            }
        }

        /// <summary>
        /// The order is cancel, then restart discovery, then notify the host. Cancelling first also
        /// fires the WebClient cancel registered in Download. Returns true only if the stop
        /// datagram was sent within TestCommandTimeout; a send that finishes later returns false.
        /// </summary>
        public async Task<bool> StopNetworkTest(string ip)
        {
            _testTokenSource.Cancel();
            _testMiraIdentifer = string.Empty;
            // Broadcast and Bonjour are stopped and started again, so each is running after every
            // stop call.
            UdpBroadcastStop();
            UdpBroadcastStart();
            StopBonjour();
            StartBonjour();
            // This client is unbound, so the stop message goes out from any free local port to the
            // host's udpBroadcastPort.
            using (UdpClient udpClient = new UdpClient())
            {
                string json = new JsonFactory().GetNetworkTestStopJson();
                byte[] data = Encoding.UTF8.GetBytes(json);
                var sendTask = udpClient.SendAsync(data, data.Length, new IPEndPoint(IPAddress.Parse(ip), Config.udpBroadcastPort));
                if (await Task.WhenAny(sendTask, Task.Delay(Config.TestCommandTimeout)) == sendTask)
                {
                    Log.srvlog.Debug($"[StopNetworkTest] send {json}");
            }
                else
                {
                    Log.srvlog.Warn("[StopNetworkTest] Send stop timeout");
                }
                return sendTask.IsCompleted;
            }
        }

        /// <summary>
        /// Pings one after another, Config.PingCount times, each waiting for its reply. Loss uses
        /// integer division: 10 sent and 7 received give 100 - 700/10 = 30; 3 sent and 2 received
        /// give 100 - 200/3 = 100 - 66 = 34. The average round-trip time is taken over replies of
        /// every status, not only Success.
        /// </summary>
        private async Task Ping(string ip)
        {
            _pingReplyList = new List<PingReply>();
            PingSendCount = 0;
            PingReceiveCount = 0;
            PingLoss = 0;
            PingRoundTripTime = 0;
            for (int i = 0; i < Config.PingCount; i++)
            {
                using Ping ping = new Ping();
                // Counts each reply: a Success adds to PingReceiveCount, and every reply adds one
                // to TestCount, so this stage spans PingCount progress steps.
                ping.PingCompleted += (s, e) =>
                {
                    Log.srvlog.Debug($"[Ping] {e.Reply.Status}, round trip time:{e.Reply.RoundtripTime}ms");
                    if (e.Reply.Status == IPStatus.Success)
                    {
                        PingReceiveCount++;
                    }
                    TestCount++;
                    _pingReplyList.Add(e.Reply);
                };
                // On .NET only SendAsync raises PingCompleted; the loop waits for it.
                var completed = new TaskCompletionSource<bool>();
                // Subscribed after the counting handler, so the counters are already updated when
                // the awaiting loop resumes.
                ping.PingCompleted += (s, e) => completed.TrySetResult(true);
                PingSendCount++;
                // Config.PingTimeout bounds each ping, and therefore each wait on the completion
                // source.
                ping.SendAsync(ip, Config.PingTimeout, null);
                await completed.Task;
                // Cancellation is checked only between pings, so a stop waits for the pending
                // reply or its timeout.
                if (_testTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }
            }
            PingLoss = 100 - PingReceiveCount * 100 / PingSendCount;
            PingRoundTripTime = (int)_pingReplyList.Select(p => p.RoundtripTime).Average();
            // A value is logged only when its quality flag is false.
            if (!PingLossQuality)
            {
                Log.srvlog.Debug($"[Ping] PingLoss: {PingLoss}");
            }
            if (!PingRoundTripTimeQuality)
            {
                Log.srvlog.Debug($"[Ping] PingRoundTripTime: {PingRoundTripTime}");
            }
        }

        /// <summary>
        /// Works in two steps. First it GETs /getuuid from the host's HTTP port within
        /// DownloadRequestTimeout. It then downloads /android with that uuid into
        /// Config.NetworkTestFile, measuring throughput from progress events. A failed uuid
        /// request, a stalled transfer or a download error each move TestCount to the end of this
        /// stage's range. Only a stop of the test escapes as OperationCanceledException.
        /// </summary>
        private async Task Download(string ip)
        {
            DownloadMbps = 0;
            DownloadResult = true;
            string uuid = "";
            string url = "http://" + ip + ":" + Config.hostHttpPort + "/getuuid";

            HttpWebRequest request;
            try
            {
                request = WebRequest.Create(url) as HttpWebRequest;
                var getResponseTask = request.GetResponseAsync();
                // WhenAny does not end the request; the timeout branch aborts it.
                await Task.WhenAny(getResponseTask, Task.Delay(Config.DownloadRequestTimeout));
                if (getResponseTask.IsCompleted)
                {
                    using (HttpWebResponse response = getResponseTask.Result as HttpWebResponse)
                    {
                        using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                        {
                            uuid = sr.ReadToEnd();
                            Log.srvlog.Debug($"[NetworkTest] download uuid: {uuid}");
                        }
                    }
                }
                else
                {
                    Log.srvlog.Debug("[NetworkTestFail] Download WebRequest timed out, Fail");
                    // Aborting ends the pending request, so a late response holds no connection.
                    request.Abort();
                    // Moves progress to the end of the download range so the port scan counts on
                    // from there.
                    TestCount = Config.PingCount + Config.DownloadProgressCount;
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[NetworkTestFail] Download WebRequest Fail {ex.ToString()}");
                TestCount = Config.PingCount + Config.DownloadProgressCount;
                return;
            }

            // timestamp holds the time of the latest progress event, and the stall timer measures
            // against it; startTimestamp anchors the throughput figure.
            DateTime timestamp = DateTime.Now;
            DateTime startTimestamp = timestamp;
            long bytesReceivced = 0;

            using (WebClient webClient = new WebClient())
            {
                // A stop of the whole test cancels the WebClient through this registration.
                _testTokenSource.Token.Register(webClient.CancelAsync);

                webClient.DownloadProgressChanged += (o, e) =>
                {
                    timestamp = DateTime.Now;
                    Log.srvlog.Debug($"[NetworkTest] download percentage: {e.ProgressPercentage}%");
                    // Progress spans PingCount plus 0 to 100 while the file downloads.
                    TestCount = Config.PingCount + e.ProgressPercentage;
                    bytesReceivced = e.BytesReceived;
                    double totalBytesReceivcedMb = bytesReceivced / 1048576.0;
                    // Bytes over 1048576 give MiB, times 8 gives megabits, divided by seconds
                    // since start. Example: 26214400 bytes after 10 s is 25 MiB, giving 25 * 8 /
                    // 10 = 20.0 Mbps.
                    DownloadMbps = Math.Round((totalBytesReceivcedMb * 8) / (timestamp - startTimestamp).TotalSeconds, 2);
                };

                webClient.DownloadFileCompleted += (o, e) =>
                {
                    if (!DownloadQuality)
                    {
                        Log.srvlog.Debug($"[NetworkTest] Download DownloadMbps: {DownloadMbps}");
                    }
                };

                // The timer ticks once a second. When no progress event has come for more than
                // DownloadTestTimeout ms, it fails and cancels the download. That cancel reaches
                // the generic catch below, not the rethrowing one.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                timer.Tick += (o, e) =>
                {
                    TimeSpan diff = DateTime.Now - timestamp;
                    if (diff.TotalMilliseconds > Config.DownloadTestTimeout)
                    {
                        Log.srvlog.Debug("[NetworkTestFail] Download Timeout, Fail");
                        DownloadResult = false;
                        webClient.CancelAsync();
                        timer.Stop();
                        TestCount = Config.PingCount + Config.DownloadProgressCount;
                    }
                };

                timer.Start();
                // The uuid is inserted as returned by /getuuid, and the whole address is
                // URL-decoded before use.
                string address = HttpUtility.UrlDecode("http://" + ip + ":" + Config.hostHttpPort + "/android?uuid=" + uuid).ToString();
                Log.srvlog.Debug("[NetworkTest] UrlDecode: " + address);

                // Resets both times just before the transfer, so the uuid request and the setup
                // are not counted in the speed or the stall window.
                timestamp = DateTime.Now;
                startTimestamp = timestamp;
                try
                {
                    await webClient.DownloadFileTaskAsync(address, Config.NetworkTestFile);
                }
                // Only a stop of the test is rethrown. The stall timer's cancel fails the download
                // below, and the test goes on to the port scan.
                catch (TaskCanceledException e1) when (_testTokenSource.IsCancellationRequested)
                {
                    Log.srvlog.Debug($"[NetworkTestFail] DownloadFileTaskAsync Fail: {e1}");
                    DownloadResult = false;
                    TestCount = Config.PingCount + Config.DownloadProgressCount;
                    // Rethrown as OperationCanceledException so StartNetworkTest's catch ends the
                    // run.
                    throw new OperationCanceledException();
                }
                catch (Exception ex)
                {
                    // Any other failure, including the stall timer's cancel, only marks the
                    // download failed; the method returns normally and the scan follows.
                    Log.srvlog.Debug($"[NetworkTestFail] DownloadFileTaskAsync Fail: {ex}");
                    DownloadResult = false;
                    TestCount = Config.PingCount + Config.DownloadProgressCount;
                }
                finally
                {
                    // The timer is stopped on every path, so no tick acts after the WebClient is
                    // disposed.
                    timer.Stop();
                }
            }
        }

        /// <summary>
        /// Probes port groups in a fixed order: basic, media share, cast sync with the WebRTC
        /// range, BYOM, device search, Miracast with the Wi-Fi Direct check and its UDP range, then
        /// Google Cast. Each group's collection is replaced with a new one and assigned before its
        /// probes run. Range entries are added just before they are probed, so they appear as the
        /// scan reaches them. Each PortTest adds one to TestCount and can throw on cancel, ending
        /// the scan at that point.
        /// </summary>
        private async Task ScanPorts(string ip)
        {
            BasicPortTestList = new ObservableCollection<ScanModeInfo>
            {
                new ScanModeInfo {Type = ScanModeType.TCP, Port = Config.hostHttpPort, Description = "Host HTTP Server" },
                new ScanModeInfo {Type = ScanModeType.TCP, Port = Config.hostPort, Description = "Socket" }
            };
            foreach (ScanModeInfo item in BasicPortTestList)
            {
                // Only the hostPort entry runs the hi/ack exchange; the HTTP port entry only
                // checks that a TCP connection opens.
                await PortTest(item, ip, item.Port == Config.hostPort);
            }

            MediaShareTestList = new ObservableCollection<ScanModeInfo>
            {
                new ScanModeInfo{  Type = ScanModeType.HTTP,Port = Config.HttpServerPort,Description = "HTTP transfer"},
            };
            foreach (ScanModeInfo item in MediaShareTestList)
            {
                // For HTTP entries, PortTest calls HttpTest with the IP alone; the entry's port is
                // used only in the failure log.
                await PortTest(item, ip);
            }

            CastSyncTestList = new ObservableCollection<ScanModeInfo>
            {
                new ScanModeInfo { Type = ScanModeType.WebSocket, Port = Config.WebSocketPort, Description = "Video" }
            };
            foreach (ScanModeInfo item in CastSyncTestList)
            {
                await PortTest(item, ip);
            }
            // The range is inclusive: a min of 5000 and a max of 5002 add and probe three UDP
            // entries.
            for (int i = Config.webRtcHostMinPort; i <= Config.webRtcHostMaxPort; i++)
            {
                ScanModeInfo webrtcInfo = new ScanModeInfo { Type = ScanModeType.UDP, Port = i, Description = "Webrtc" };
                CastSyncTestList.Add(webrtcInfo);
                await PortTest(webrtcInfo, ip);
            }


            ByomTestList = new ObservableCollection<ScanModeInfo>
            {
                new ScanModeInfo { Type = ScanModeType.WebSocket, Port = Config.ByomAudioWebSocketPort, Description = "Audio" },
                new ScanModeInfo { Type = ScanModeType.WebSocket, Port = Config.ByomVideoWebSocketPort, Description = "Video" }
            };
            foreach (ScanModeInfo item in ByomTestList)
            {
                await PortTest(item, ip);
            }


            SearchDeviceTestList = new ObservableCollection<ScanModeInfo>
            {
                new ScanModeInfo { Type = ScanModeType.UDPBroadcast, Port = Config.udpBroadcastPort, Description = "Device search port" },
                new ScanModeInfo { Type = ScanModeType.MulticastUDP, Port = Config.MulticastUdpPort, Description = "Multicast mDNS" }
            };
            foreach (ScanModeInfo item in SearchDeviceTestList)
            {
                await PortTest(item, ip);
            }


            MiracastTestList = new ObservableCollection<ScanModeInfo>
            {
                new ScanModeInfo { Type = ScanModeType.TCP, Port = Config.miracastClientTcpPort, Description = "P2P handshake" },
                new ScanModeInfo { Type = ScanModeType.TCP, Port = Config.miracastHostTcpPort, Description = "OverInfra handshake" },
                new ScanModeInfo {  Type = ScanModeType.TCP, Port = Config.miracastClientTcpTouchPort, Description = "Touchback" }
            };
            foreach (ScanModeInfo item in MiracastTestList)
            {
                await PortTest(item, ip);
            }
            ScanModeInfo p2pInfo = new ScanModeInfo { Type = ScanModeType.P2P };
            MiracastTestList.Add(p2pInfo);
            // Not awaited, because WiFiDirectScanTest is async void. The UDP range below runs
            // while the Wi-Fi scan proceeds, and this entry's Result and its TestCount increment
            // arrive whenever that scan ends. The entry has no Port or Description.
            WiFiDirectScanTest(p2pInfo);
            for (int i = Config.miracastMinPort; i <= Config.miracastMaxPort; i++)
            {
                ScanModeInfo info = new ScanModeInfo { Type = ScanModeType.UDP, Port = i };
                MiracastTestList.Add(info);
                await PortTest(info, ip);
            }
            

            ChromecastTestList = new ObservableCollection<ScanModeInfo>
            {
                new ScanModeInfo { Type = ScanModeType.TCP, Port = 8008, Description = "Google Cast" },
                new ScanModeInfo { Type = ScanModeType.TCP, Port = 8009, Description = "Google Cast" }
            };
            foreach (ScanModeInfo item in ChromecastTestList)
            {
                await PortTest(item, ip);
            }
        }

        /// <summary>
        /// Turns _testMiraIdentifer into a target string with AesGcmHelper.GetAesGcm and looks for
        /// it among the BSSIDs of a Wi-Fi scan. The result is Fail when the identifier or the
        /// helper's result is empty. It is LocationPermissionRequired when either location consent
        /// check returns false, and Success only on a match. It does not poll the cancellation
        /// token, and it adds one to TestCount on every path.
        /// </summary>
        private async void WiFiDirectScanTest(ScanModeInfo info)
        {
            string BssIDandType;
            bool bFind;
            if (_testMiraIdentifer == string.Empty)
            {
                Log.srvlog.Info($"[NetworkTestFail]: Miracast P2P not receive miraIdentifier");
                info.Result = ScanModeResult.Fail;
            }
            else
            {
                BssIDandType = AesGcmHelper.GetAesGcm(_testMiraIdentifer);
                Log.srvlog.Info($"[Miracast P2P]: {BssIDandType}");
                if (BssIDandType == string.Empty)
                {
                    info.Result = ScanModeResult.Fail;
                }
                else if (!LocationHelper.GetUserLocationConsent() || !LocationHelper.GetUserLocationNonPackagedConsent())
                {
                    Log.srvlog.Debug($"[Miracast P2P] Location Consent is denied");
                    info.Result = ScanModeResult.LocationPermissionRequired;
                }
                else
                {
                    try
                    {
                        // The target is upper-cased so it can match BitConverter's hex formatting
                        // in WlanTestAsync.
                        bFind = await WlanTestAsync(BssIDandType.ToUpper());
                        info.Result = bFind ? ScanModeResult.Success : ScanModeResult.Fail;
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Error($"[Miracast P2P] WlanTestAsync Exception: {ex.Message}");
                        // An exception from the Wi-Fi scan counts as a failed check rather than
                        // ending the test.
                        info.Result = ScanModeResult.Fail;
                    }
                }
            }
            if (info.Result == ScanModeResult.Fail)
            {
                Log.srvlog.Debug($@"[NetworkTestFail] Type: {info.Type} Description: {info.Description} Port: {info.Port}  Result: {info.Result} ");
            }
            TestCount++;
        }

        /// <summary>
        /// Tries each WLAN interface in turn, with up to WlanTestRetryCount attempts each. An
        /// attempt triggers a scan, waits WlanTestTime ms for results, then compares each BSSID
        /// formatted by BitConverter.ToString, as in "0A-1B-2C-3D-4E-5F". Returns true on the first
        /// match and false once every interface is exhausted.
        /// </summary>
        private async Task<bool> WlanTestAsync(string targetBssid)
        {
            WlanClient client = new WlanClient();
            foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
            {
                int retries = Config.WlanTestRetryCount;
                for (int attempt = 0; attempt < retries; attempt++)
                {
                    Log.srvlog.Debug($"[Miracast P2P] Scan attempt {attempt + 1}");
                    try
                    {
                        wlanIface.Scan();
                        await Task.Delay(TimeSpan.FromMilliseconds(Config.WlanTestTime));
                    }
                    catch (Exception ex1)
                    {
                        Log.srvlog.Warn($"[Miracast P2P] Exception: {ex1.Message}");
                        // A failed scan request moves on to the next attempt without reading the
                        // list.
                        continue;
                    }

                    try
                    {
                        foreach (Wlan.WlanBssEntry bss in wlanIface.GetNetworkBssList())
                        {
                            if (BitConverter.ToString(bss.dot11Bssid).ToUpper() == targetBssid.ToUpper())
                            {
                                string ssid = Encoding.ASCII.GetString(bss.dot11Ssid.SSID).Trim('\0');
                                Log.srvlog.Debug("[Miracast P2P]  find the same Bssid Device.");
                                return true;
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        Log.srvlog.Warn($"[Miracast P2P] Get BssList failed：{ex2.Message}");
                        // A failure reading the BSS list ends the attempts for this interface
                        // only; the next interface is still tried.
                        break;
                    }
                }
                Log.srvlog.Debug($"[Miracast P2P]  {wlanIface.InterfaceName} can not find Bssid Device.");
            }
            return false;
        }
        /// <summary>
        /// Chooses the probe by entry type and records Success or Fail on the entry. A type with no
        /// case here, such as the Wi-Fi Direct entry, leaves Result unchanged. Progress and the
        /// cancellation check follow every probe, so a stop takes effect only after the current
        /// probe finishes.
        /// </summary>
        private async Task PortTest(ScanModeInfo info, string ip, bool sendMessage = false)
        {
            switch (info.Type)
            {
                case ScanModeType.TCP:
                    info.Result = (await TcpTest(ip, info.Port, sendMessage)) ? ScanModeResult.Success : ScanModeResult.Fail;
                    break;
                case ScanModeType.UDP:
                    info.Result = (await UdpTest(ip, info.Port)) ? ScanModeResult.Success : ScanModeResult.Fail;
                    break;
                case ScanModeType.UDPBroadcast:
                    info.Result = (await UdpTest(ip, info.Port, true)) ? ScanModeResult.Success : ScanModeResult.Fail;
                    break;
                case ScanModeType.MulticastUDP:
                    info.Result = (await MulticastUdpTest(ip, info.Port)) ? ScanModeResult.Success : ScanModeResult.Fail;
                    break;
                case ScanModeType.HTTP:
                    info.Result = (await HttpTest(ip)) ? ScanModeResult.Success : ScanModeResult.Fail;
                    break;
                case ScanModeType.WebSocket:
                    info.Result = (await WebsocketTest(ip, info.Port)) ? ScanModeResult.Success : ScanModeResult.Fail;
                    break;
            }
            if (info.Result == ScanModeResult.Fail)
            {
                Log.srvlog.Debug($@"[NetworkTestFail] Type: {info.Type} Description: {info.Description} Port: {info.Port}  Result: {info.Result} ");
            }
            TestCount++;
            if (_testTokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Without sendMessage, success means the connection opened. With it, up to 10 rounds each
        /// send socketHi plus a newline and wait up to one second for data containing socketAck. A
        /// read of zero bytes means the host closed the connection, and any exception, including a
        /// failed connect, gives false.
        /// </summary>
        private async Task<bool> TcpTest(string ip, int port, bool sendMessage = false)
        {
            string tcpTestPayload =  Config.socketHi + "\n";
            string tcpTestRespond = Config.socketAck;
            try
            {
                using(TcpClient client = new TcpClient())
                {
                    await client.ConnectAsync(ip, port);
                    Log.srvlog.Debug($"[TcpTest] ip {ip} port {port}");                   
                
                    if (!sendMessage)
                    {
                        return client.Connected;
                    }

                    NetworkStream stream = client.GetStream();                   
                    byte[] buffer = new byte[256];
                    // The read is started before the first write so an early ack is not missed; it
                    // stays pending across rounds and is replaced only after data arrives.
                    var readTask = stream.ReadAsync(buffer, 0, buffer.Length);

                    for (int round = 1; round <= 10; round++)
                    {
                        byte[] sendData = Encoding.UTF8.GetBytes(tcpTestPayload);
                        await stream.WriteAsync(sendData, 0, sendData.Length);
                        Log.srvlog.Debug($"[TcpTest] round {round} send hi");
                     
                        // One deadline per round, shared by every read in that round, so non-ack
                        // data does not extend it; the worst case is about 10 s.
                        var roundDeadline = Task.Delay(1000);

                        while (true)
                        {                          
                            var winner = await Task.WhenAny(readTask, roundDeadline);
                            if (winner == roundDeadline)
                            {
                                Log.srvlog.Debug($"[TcpTest] round {round} timeout");
                                break;
                            }

                            int bytesRead = readTask.Result;
                            if (bytesRead == 0)
                            {
                                Log.srvlog.Debug("[TcpTest] connection closed by remote");
                                return false;
                            }

                            string response = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                            Log.srvlog.Debug($"[TcpTest] round {round} received {bytesRead} bytes, response: {response}");

                            // Contains rather than equality, because the ack can arrive together
                            // with other bytes in one read.
                            if (response.Contains(tcpTestRespond))
                            {
                                Log.srvlog.Debug($"[TcpTest] round {round} received ack");
                                return true;
                            }

                            Log.srvlog.Debug($"[TcpTest] round {round} ignored non-ack: {response}");

                            // Data that is not the ack starts a new read within the same round.
                            readTask = stream.ReadAsync(buffer, 0, buffer.Length);
                        }
                    }

                    Log.srvlog.Debug("[TcpTest] all rounds failed");
                    return false;
                }                              

            }
            catch (Exception ex)
            {
                Log.srvlog.Debug($"[TcpTest] Exception " + ex.Message);
                return false;
            }

        }

        private async Task<bool> UdpTest(string ip, int port, bool isBroadcast = false)
        {
            try
            {
                using (UdpClient client = new UdpClient(port))
                {
                    IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
                    if (isBroadcast)
                    {
                        Log.srvlog.Debug($"[UdpTest] isBroadcast {isBroadcast}");
                        client.EnableBroadcast = true;  
                        ipEndPoint = new IPEndPoint(IPAddress.Broadcast, port);
                    }

                    string json = new JsonFactory().GetNetworkTestSynJson(port);
                    byte[] data = Encoding.UTF8.GetBytes(json);
                    await client.SendAsync(data, data.Length, ipEndPoint);
                    Log.srvlog.Debug($"[UdpTest] send {json}");

                    DateTime startTime = DateTime.Now;
                    while (true)
                    {
                        TimeSpan diff = DateTime.Now - startTime;
                        if (diff.TotalMilliseconds > Config.ScanPortTimeout)
                        {
                            Log.srvlog.Debug("[UdpTest] timeout");
                            return false;
                        }

                        var receiveTask = client.ReceiveAsync();
                        await Task.WhenAny(receiveTask, Task.Delay(Config.ScanPortTimeout));

                        if (receiveTask.IsCompleted)
                        {
                            string buffer = Encoding.UTF8.GetString(receiveTask.Result.Buffer);
                            Log.srvlog.Debug($"[UdpTest] receive {buffer}");
                            JsonData jsonObject = new JsonData();
                            try
                            {
                                jsonObject = JsonMapper.ToObject(buffer);
                            }
                            catch
                            {
                                continue;
                            }

                            // Replies for another port or with another action are ignored, and the
                            // loop waits again until the deadline.
                            if (jsonObject["type"].ToString() == "instashare2_network_test" && jsonObject.ContainsKey("port") && jsonObject.ContainsKey("action")
                                && (int)jsonObject["port"] == port && jsonObject["action"].ToString() == "ack")
                            {
                                return true;
                            }
                        }
                        else
                        {
                            Log.srvlog.Debug("[UdpTest] timeout");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Debug($"[UdpTest] Exception " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends an IPv4-only mDNS PTR query for Config.lormelixServiceLocal once at start and
        /// again on each network interface the service discovers. The result is true if any answer
        /// carries that exact name.
        /// </summary>
        private async Task<bool> MulticastUdpTest(string ip, int port)
        {
            bool result = false;
            Message query = new Message();
            query.Questions.Add(new Question { Name = Config.lormelixServiceLocal, Type = DnsType.PTR, Class = DnsClass.IN });
            MulticastService mdns = new MulticastService();
            mdns.UseIpv6 = false;

            mdns.NetworkInterfaceDiscovered += (o, e) =>
            {
                mdns.SendQuery(query);
            };

            mdns.AnswerReceived += (o, e) =>
            {
                if (e.Message.Answers.Any(ans => ans.Name == Config.lormelixServiceLocal))
                {
                    result = true;
                }
            };

            mdns.Start();
            mdns.SendQuery(query);

            // Waits the full MulticastTestTimeout even after a matching answer; the answer is only
            // read after this wait.
            await Task.Delay(Config.MulticastTestTimeout);
            mdns.Dispose();
            return result;
        }
        #endregion
    }
}
