/*
 * Finds hosts on the local network and manages the socket link to a chosen host. Discovery runs
 * two ways: an mDNS listener that queries the service name on a DispatcherTimer and folds PTR, A
 * and TXT answers into HostList, and a Zeroconf loop that resolves the same name until
 * _tokenSource is cancelled. StartSocketClient builds a SocketClientService, attaches handlers for
 * connect, failure, send, receive, server-down and error, then starts it. When the link is lost,
 * the handlers use the flags below either to reconnect to the same host or to tear down the UI
 * through UIChangeByClosingSocket and show a dialog. SendStartCall then asks the host to begin a
 * session for the current mode.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using LormeLix.View;
using LormeLix.Properties;
using LitJson;
using Makaretu.Dns;
using Zeroconf;
using WebRtc.NET.Utils;
using System.Windows.Interop;
using log4net.Core;
using WebRtc.NET;



namespace LormeLix
{
    public partial class ServiceManager : Notifier
    {
        /// <summary>
        /// While true, a failed connect waits Config.AutoReconnectDelay and retries
        /// ReconnectSameHost; a successful same-host connect cancels the timeout and clears it.
        /// </summary>
        private bool _isReconnectTimerRunning;
        /// <summary>
        /// When set at the moment the link drops, the server-down and error handlers disconnect and
        /// show the connect-error dialog instead of reconnecting, then clear it.
        /// </summary>
        private bool _isShowPasswordDialog;
        /// <summary>
        /// Captured from IsDownloading when the link drops; the same-host OnConnect handler shows
        /// the download-error dialog once and clears it, and CancelFileShare skips its own dialog
        /// while it is set.
        /// </summary>
        private bool _reconnectDownloadFailed;
        private bool _isConnecting;
        /// <summary>
        /// Holds CurrentMode as it was when the link dropped.
        /// </summary>
        private ServiceMode _reconnectMode;
        /// <summary>
        /// Restored into ByomItem on a same-host reconnect when its IsActive is true.
        /// </summary>
        private ByomItem _byomItemBackup = new ByomItem();
        /// <summary>
        /// Created by StartMdns; its query timer and answer handler both use this instance.
        /// </summary>
        private MulticastService _mdns;
        private DispatcherTimer _mdnsTimer;
        /// <summary>
        /// Must exist before StartZeroconfService runs; its token both ends that loop and cancels
        /// the resolver calls in flight.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        /// <summary>
        /// Both discovery paths add hosts here keyed by IPv4: an address already present is never
        /// added a second time.
        /// </summary>
        public ObservableCollection<Host> HostList { get; set; } = new ObservableCollection<Host>();

        /// <summary>
        /// Cleared by the connect and connect-fail handlers and by UIChangeByClosingSocket.
        /// </summary>
        public bool IsConnecting
        {
            get => _isConnecting;
            set => SetField(ref _isConnecting, value);
        }

        /// <summary>
        /// Listens over IPv4 only. Each discovered network interface triggers an immediate unicast
        /// query for Config.lormelixServiceLocal and restarts a timer that repeats the query every
        /// Config.mdnsSendQueryInterval milliseconds. Each answer message is parsed into one
        /// candidate host and merged into HostList on the dispatcher.
        /// </summary>
        private void StartMdns()
        {
            Log.srvlog.Info("Start mDNS in Win10");

            _mdns = new MulticastService();
            _mdns.UseIpv6 = false;
            _mdns.NetworkInterfaceDiscovered += (s, e) =>
            {
                _mdns.SendUnicastQuery(Config.lormelixServiceLocal, DnsClass.IN, DnsType.ANY);

                // Each discovered interface replaces the timer, so the previous one is stopped.
                _mdnsTimer?.Stop();
                _mdnsTimer = new DispatcherTimer();
                _mdnsTimer.Interval = TimeSpan.FromMilliseconds(Config.mdnsSendQueryInterval);
                _mdnsTimer.Tick += (o, a) =>
                {

                    _mdns.SendUnicastQuery(Config.lormelixServiceLocal, DnsClass.IN, DnsType.ANY);

                };

                _mdnsTimer.Start();
            };
            _mdns.AnswerReceived += (o, e) =>
            {
                // PTR, A and TXT records may arrive in either section, so both are scanned; one
                // candidate host is built per message.
                var responses = e.Message.Answers.Concat(e.Message.AdditionalRecords);
                var tempHost = new Host();
                var isFavorite = false;
                
                foreach (var res in responses)
                {
                    // All trailing dots are trimmed and exactly one is added back, so
                    // "a._svc.local" and "a._svc.local." both become "a._svc.local." before the
                    // EndsWith test.
                    var name = res.Name.ToString().TrimEnd('.') + ".";

                    switch (res)
                    {
                        // PTR records for other service names are skipped; for a matching PTR the
                        // host name is the first label of its target, so "Room1._svc._tcp.local"
                        // gives "Room1".
                        case PTRRecord ptr:
                            if (ptr.Name != Config.lormelixServiceLocal)
                            {
                                continue;
                            }

                            tempHost.Name = ptr.DomainName.Labels.First();
                            break;

                        // The A record is not matched against the PTR target by name; when a
                        // message carries several A records, the last one wins.
                        case ARecord a:
                            tempHost.IPv4 = a.Address.ToString();
                            break;

                        // Only TXT records whose name ends in the service name are read; an entry
                        // "uid=abc" gives Uid "abc", and isFavorite is set when a saved favorite
                        // has that uid.
                        case TXTRecord txt:
                            if (name.EndsWith(Config.lormelixServiceLocal, StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (var t in txt.Strings)
                                {
                                    if (t.StartsWith("uid="))
                                    {
                                        tempHost.Uid = t.Substring("uid=".Length);

                                        if (Settings.Default.FavoriteDeviceList.Any(h => h.Uid == tempHost.Uid))
                                        {
                                            isFavorite = true;
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }

                // Messages that did not yield both a name and an address leave HostList untouched.
                if (!string.IsNullOrEmpty(tempHost.Name) && !string.IsNullOrEmpty(tempHost.IPv4))
                {
                    // HostList is changed synchronously on the dispatcher thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The query is deferred, so each Count() and First() below re-scans
                        // HostList.
                        var matchedHosts = HostList.Where(h => h.IPv4 == tempHost.IPv4);

                        // A new IPv4 is added with Config.hostPort as its port. For an existing
                        // single match, a different name is updated first; the Uid and favorite
                        // flag are updated only when the name already matches. Two or more matches
                        // change nothing.
                        if (matchedHosts.Count() == 0)
                        {
                            Log.srvlog.Debug($"[MDNS] {tempHost.Name} {tempHost.IPv4} {tempHost.Port} {tempHost.Uid} {tempHost.IsFavorite} Added.");
                            HostList.Add(new Host { Name = tempHost.Name, IPv4 = tempHost.IPv4, Port = Config.hostPort, Uid = tempHost.Uid, IsFavorite = isFavorite });

                        }
                        else if (matchedHosts.Count() == 1 && matchedHosts.First().Name != tempHost.Name)
                        {
                            Log.srvlog.Debug($"[MDNS] {tempHost.Name} {tempHost.IPv4} {tempHost.Port} {tempHost.Uid} {tempHost.IsFavorite} Change Name");
                            matchedHosts.First().Name = tempHost.Name;

                        }
                        else if (matchedHosts.Count() == 1 && matchedHosts.First().Uid != tempHost.Uid)
                        {
                            Log.srvlog.Debug($"[MDNS] {tempHost.Name} {tempHost.IPv4} {tempHost.Port} {tempHost.Uid} {tempHost.IsFavorite} Update Uid");
                            matchedHosts.First().Uid = tempHost.Uid;
                            matchedHosts.First().IsFavorite = isFavorite;
                        }
                    });
                }
            };
            // The handlers are attached before Start so the first interface discovery is not
            // missed.
            _mdns.Start();
        }

        /// <summary>
        /// Each pass browses domains, resolves the service name, adds hosts not yet in HostList,
        /// and then waits Config.zeroConfRefreshMilliseconds. Cancellation during the resolve or
        /// the wait ends the loop through the OperationCanceledException catch. Any other exception
        /// from resolving leaves the method with that exception.
        /// </summary>
        private async Task StartZeroconfService()
        {
            Log.srvlog.Info("StartZeroconfService");
            while (!_tokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    // Work around: Force ZeroConf startup again to make sure the IP address is updated.
                    try
                    {
                        // Failures of the browse are only logged, and the pass goes on to resolve.
                        await ZeroconfResolver.BrowseDomainsAsync(cancellationToken: _tokenSource.Token);
                    }
                    catch (Exception e)
                    {
                        Log.srvlog.Error("Browse Domains Async threw exception: " + e.Message);
                    }

                    var resp = await ZeroconfResolver.ResolveAsync(Config.lormelixServiceLocal, cancellationToken: _tokenSource.Token);

                    foreach (var item in resp)
                    {
                        // Hosts that do not advertise the service name are skipped, and the IPv4
                        // check keeps repeats out of HostList.
                        foreach (var host in resp)
                        {
                            Log.srvlog.Info("[resp] " + host.ToString());
                            if (host.Services.ContainsKey(Config.lormelixServiceLocal))
                            {
                                var tempHost = CreateHostInfo(host);
                                if (!HostList.Any(h => h.IPv4 == tempHost.IPv4))
                                {
                                    Log.srvlog.Info($"ZeroConf Service : {tempHost.Name} {tempHost.IPv4} {tempHost.Port} Added.");
                                    HostList.Add(tempHost);
                                }
                            }
                        }
                    }

                    // The wait uses the same token, so cancelling stops the delay at once rather
                    // than after the full interval.
                    await Task.Delay(TimeSpan.FromMilliseconds(Config.zeroConfRefreshMilliseconds), _tokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    Log.srvlog.Info("ZeroConf is cancelled");
                    break;
                }

            }
        }

        /// <summary>
        /// The port comes from the first service entry whose Name equals the service name, narrowed
        /// to ushort.
        /// </summary>
        private Host CreateHostInfo(IZeroconfHost args)
        {
            return new Host
            {
                Name = args.DisplayName,
                IPv4 = args.IPAddress,
                Port = (ushort)args.Services.Values.Where(item => item.Name == Config.lormelixServiceLocal).First().Port
            };
        }

        /// <summary>
        /// Replaces _client with a new client for ip and port, wires every handler, then starts it.
        /// An exception from Start is only logged, so the caller is not told about it. byCode is
        /// only written to the log.
        /// </summary>
        public void StartSocketClient(string ip, ushort port, bool byCode = false)
        {
            Log.srvlog.Debug($"[SocketClient] Start, byCode: {byCode}");
            _client = new SocketClientService(ip, port);

            // Always clears IsConnecting. On a same-host reconnect it cancels the reconnect
            // timeout, restores an active BYOM backup, shows any pending download error once,
            // waits 1000 ms, then runs ReconnectService on the dispatcher; a fresh connect does
            // nothing further here.
            _client.OnConnect += async (context, args) =>
            {
                Log.srvlog.Info($"[SocketClient]OnConnect: {context.ID}, args: {args}");
                IsConnecting = false;

                if (IsReconnectSameHost)
                {
                    if (_isReconnectTimerRunning == true)
                    {
                        CancelReconnectTimeout();
                        _isReconnectTimerRunning = false;
                    }

                    if (_byomItemBackup.IsActive)
                    {
                        ByomItem = _byomItemBackup;
                    }

                    if (_reconnectDownloadFailed)
                    {
                        _reconnectDownloadFailed = false;
                        // App. download check failed dialog
                        await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            DialogManager.Register(new Dialog(Properties.Resources.FileShare_Dialog_DownloadError_Title,
                                       Properties.Resources.FileShare_Dialog_DownloadError_Description,
                                       "OK", false), DialogManager.Type.Others);
                            DialogManager.Dialog.ShowDialog();
                        }));
                    }

                    await Task.Delay(1000);

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ReconnectService();
                    });
                }
            };

            // context.Closing makes the connect-fail, server-down and error handlers act only once
            // per client context. During a same-host reconnect, a running timer leads to a delayed
            // retry and a countdown dialog leads to giving up; otherwise the UI is torn down and a
            // fail dialog is shown.
            _client.OnConnectFail += async (context, args) =>
            {
                Log.srvlog.Info($"[SocketClient]OnConnectError: {context.ID}, args: {args}");
                if (!context.Closing)
                {
                    context.Closing = true;
                    IsConnecting = false;

                    try
                    {
                        Log.srvlog.Info($"[SocketClient]OnConnectError: IsReconnectSameHost: {IsReconnectSameHost}, " +
                            $"IsReconnectTimerRunning: {_isReconnectTimerRunning}, " +
                            $"IsShowReconnectCountdownDialog: {_isShowReconnectCountdownDialog}");

                        if (IsReconnectSameHost)
                        {
                            if (_isReconnectTimerRunning)
                            {
                                Log.srvlog.Info($"[SocketClient]OnConnectError: _isReconnectTimerRunning is {_isReconnectTimerRunning}, " +
                                    $"delay {Config.AutoReconnectDelay}s, and try to reconnect again");
                                await Task.Delay(Config.AutoReconnectDelay);

                                // Both flags are checked again after the delay, because a
                                // successful connect or a cancel during the wait clears them and
                                // the retry must not start then.
                                if ((IsReconnectSameHost == true) && (_isReconnectTimerRunning == true))
                                {
                                    Log.srvlog.Info($"[SocketClient]: this reconnect due to OnConnectError " +
                                         $"and _isReconnectTimerRunning is {_isReconnectTimerRunning}");
                                    ReconnectSameHost(context.hostIP, (ushort)context.hostPort);
                                }
                                else
                                {
                                    Log.srvlog.Info($"[SocketClient]OnConnectError: after delay, " +
                                        $"_isReconnectTimerRunning is {_isReconnectTimerRunning}, do nothing");
                                }
                                
                            }
                            else if (_isShowReconnectCountdownDialog)
                            {
                                // The reconnect ends here: the fail dialog is shown, both
                                // reconnect flags are cleared, and the UI goes back to the search
                                // state.
                                await Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    DialogManager.Register(new Dialog(Properties.Resources.Dialog_ConnectFail_Title,
                                        Properties.Resources.Dialog_ConnectFail_Title_Description, "OK", false), DialogManager.Type.Others);
                                    DialogManager.Dialog.ShowDialog();

                                    IsReconnectSameHost = false;
                                    _isShowReconnectCountdownDialog = false;
                                    UIChangeByClosingSocket();
                                });
                            }
                        }
                        else
                        {
                            // This is a failure of a fresh connect: the UI is reset first, then
                            // the fail dialog is shown.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                UIChangeByClosingSocket();

                                DialogManager.Register(new Dialog(Properties.Resources.Dialog_ConnectFail_Title,
                                    Properties.Resources.Dialog_ConnectFail_Title_Description, "OK", false), DialogManager.Type.Others);
                                DialogManager.Dialog.ShowDialog();
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged here rather than left to escape the async handler.
                        Log.srvlog.Error("[SocketClient]OnConnectError : " + e.Message);
                    }
                }
            };

            _client.OnSend += (context, args) =>
            {
                // Sends equal to Config.socketHi followed by CRLF are not logged; every other send
                // is.
                if ((string)args != Config.socketHi + "\r\n")
                    Log.srvlog.Info($"[SocketClient]Onsend: {context.ID}, args: {args}");
            };

            _client.OnReceive += (context, args) =>
            {
                // Config.socketAck replies are not logged, but every message, acks included, goes
                // on to OnClientReceive.
                if ((string)args != Config.socketAck)
                    Log.srvlog.Info($"[SocketClient]OnReceive: {context.ID}, args: {args}");
                OnClientReceive(context, (string)args);
            };

            // The work is queued on the dispatcher. When a reconnect is already under way
            // (IsReconnectSameHost is true) and no password dialog is open, nothing happens beyond
            // the teardown.
            _client.OnServerDown += (context, args) =>
            {
                Log.srvlog.Info($"[SocketClient]OnServerDown: {context.ID}, args: {args}");
                if (!context.Closing)
                {
                    context.Closing = true;

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // These are read before UIChangeByClosingSocket so they reflect the state
                        // at the moment the link dropped.
                        _reconnectMode = CurrentMode;
                        _reconnectDownloadFailed = IsDownloading;
                        UIChangeByClosingSocket();

                        if (_isShowPasswordDialog)
                        {
                            Disconnect();

                            DialogManager.Register(new Dialog(Properties.Resources.Dialog_ConnectError_Title,
                                Properties.Resources.Dialog_ConnectError_Description, "OK", false), DialogManager.Type.Others);

                            _isShowPasswordDialog = false;
                            DialogManager.Dialog.ShowDialog();
                        }
                        else if (!IsReconnectSameHost)
                        {
                            Log.srvlog.Info($"[SocketClient]: this reconnect due to OnServerDown " +
                                    $"and IsReconnectSameHost is {IsReconnectSameHost}, " +
                                    $"_isShowPasswordDialog is {_isShowPasswordDialog}");
                            ReconnectSameHost(context.hostIP, (ushort)context.hostPort);
                        }
                    }));
                }
            };

            // Same flow as the server-down handler: a guarded teardown on the dispatcher, then
            // either the password-dialog error path or a same-host reconnect.
            _client.OnError += (context, args) =>
            {
                Log.srvlog.Error($"[SocketClient]OnError: {context.ID}, args: {args}");
                if (!context.Closing)
                {
                    context.Closing = true;

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _reconnectMode = CurrentMode;
                        _reconnectDownloadFailed = IsDownloading;
                        UIChangeByClosingSocket();

                        if (_isShowPasswordDialog)
                        {
                            Disconnect();
                            DialogManager.Register(new Dialog(Properties.Resources.Dialog_ConnectError_Title,
                                Properties.Resources.Dialog_ConnectError_Description, "OK", false), DialogManager.Type.Others);
                            _isShowPasswordDialog = false;
                            DialogManager.Dialog.ShowDialog();
                        }
                        else if (!IsReconnectSameHost)
                        {
                            Log.srvlog.Info($"[SocketClient]: this reconnect due to OnError " +
                                $"and IsReconnectSameHost is {IsReconnectSameHost}");
                            Log.srvlog.Info($"[SocketClient]OnError: IsReconnectTimerRunning: {_isReconnectTimerRunning}, " +
                                $"IsShowReconnectCountdownDialog: {_isShowReconnectCountdownDialog}");

                            ReconnectSameHost(context.hostIP, (ushort)context.hostPort);
                        }
                    }));
                }
            };

            try
            {
                _client.Start();
            }
            catch (Exception e)
            {
                Log.srvlog.Error("Exception: " + e.Message);
            }
        }

        /// <summary>
        /// ResetHomePage always runs. Only when the search grid is collapsed is every child of
        /// GridMainWindow collapsed, the search grid shown and the pairing code set again.
        /// </summary>
        public void ResetPageToSearchUI()
        {
            ResetHomePage();

            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow.GridSearch.Visibility == Visibility.Collapsed)
            {
                foreach (var child in mainWindow.GridMainWindow.Children)
                {
                    var grid = child as System.Windows.Controls.Grid;
                    grid.Visibility = Visibility.Collapsed;
                }
                mainWindow.GridSearch.Visibility = Visibility.Visible;
                SetPairingCode();
            }
        }

        /// <summary>
        /// Both connection-loss paths call this on the dispatcher. It stops the service, clears
        /// IsConnecting, stops an active BYOM session, resets settings, returns to the search page
        /// unless DeviceClosed is set, and restarts discovery through StartBonjour.
        /// </summary>
        private void UIChangeByClosingSocket()
        {
            StopService(false);
            IsConnecting = false;

            // Stop the BYOM service if it is still active
            if (ByomItem.IsActive)
            {                
                StopByomService();
            }

            ResetSettings();
            if (DeviceClosed == false)
            {
                ResetPageToSearchUI();
            }

            StartBonjour();
        }

        private void CancelFileShare()
        {
            var mainWindow = (Application.Current.MainWindow as MainWindow);
            mainWindow.CancelAllDownloadsFromService();

            // When the flag is set, the same dialog is shown later by the OnConnect handler after
            // the reconnect, so the user does not see it twice.
            if (!_reconnectDownloadFailed)
            {
                //Only show error message when downloading canceled by disconnection.  
                Log.srvlog.Info("[CancelFileShare] Download interrupted by disconnection, showing error dialog.");
                // App. download cancelled failed dialog
                DialogManager.Register(new Dialog(Properties.Resources.FileShare_Dialog_DownloadError_Title,
                           Properties.Resources.FileShare_Dialog_DownloadError_Description,
                           "OK", false), DialogManager.Type.Others);
                DialogManager.Dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Replaces a stored favorite that has this uid with a new entry holding the current name
        /// and IP, then saves the settings; an unknown uid changes nothing. The stored entry
        /// carries no port.
        /// </summary>
        private void RefreshFavoriteDevice(string name, string ip, string uid)
        {
            var targetHost = Settings.Default.FavoriteDeviceList.FirstOrDefault(h => h.Uid == uid);
            var hosts = Settings.Default.FavoriteDeviceList;

            if (targetHost != null)
            {
                Log.srvlog.Info($"[RefreshFavoriteDevice] Host exists, refresh the favorite list");
                // RemoveAll drops every entry with this uid, so afterwards exactly one entry holds
                // it.
                hosts.RemoveAll(d => d.Uid == uid);

                hosts.Add(new Host { Name = name, IPv4 = ip, IsFavorite = true, Uid = uid });

                Settings.Default.FavoriteDeviceList = hosts;
                Settings.Default.Save();
            }
            else
            {
                Log.srvlog.Info($"[RefreshFavoriteDevice] Host does not exist");
            }
        }

        /// <summary>
        /// The display index is reset to 0 only on a fresh connection; a same-host reconnect keeps
        /// the previous value. Client info is then sent on the given context.
        /// </summary>
        private void SetClientInfo(SocketClientService context)
        {
            if (IsReconnectSameHost == false)
            {
                Util.ClientDisplayIndex = 0;
            }

            var jsonCode = new JsonFactory().GetClientInfoJson();
            context.Send(jsonCode, SocketClientService.InfoType.ClientInfo);
        }

        /// <summary>
        /// Mirror and Camera request an "up" call with mode "screen" or "camera"; Camera first
        /// sends keep-display true. Display requests a "down" call. Each direction uses the TCP
        /// variant when its Config flag is on, and any other mode sends nothing.
        /// </summary>
        private void SendStartCall()
        {
            string mode;

            switch (CurrentMode)
            {
                case ServiceMode.Mirror:
                case ServiceMode.Camera:
                    {
                        mode = CurrentMode == ServiceMode.Mirror ? "screen" : "camera";
                        if (CurrentMode == ServiceMode.Camera)
                        {
                            string keepDisplayJsonCode = new JsonFactory().GetKeepDisplayJson(true);
                            _client.Send(keepDisplayJsonCode, SocketClientService.InfoType.Command);
                        }

                        if (Config.TcpMirrorUpEnabled)
                        {
                            string jsonCode = new JsonFactory().GetStartCallUpTcpJson(
                                                            Util.ScreenResolutionWidth,
                                                            Util.ScreenResolutionHeight,
                                                            mode);

                            _client.Send(jsonCode, SocketClientService.InfoType.Command);
                            // The media manager is started only after the start command has been
                            // sent.
                            StartTcpMediaManager();
                        }
                        else
                        {
                            // VP9 is requested only for Camera when _buildModel contains both "RP"
                            // and "03" anywhere in the string, not necessarily next to each other;
                            // every other case omits the codec argument.
                            if (CurrentMode == ServiceMode.Camera && _buildModel.Contains("RP") && _buildModel.Contains("03"))
                            {
                                string jsonCode = new JsonFactory().GetStartCallJson(
                                                                "up",
                                                                mode,
                                                                "VP9");
                                _client.Send(jsonCode, SocketClientService.InfoType.Command);
                            }
                            else
                            {
                                string jsonCode = new JsonFactory().GetStartCallJson(
                                                                "up",
                                                                mode);

                                _client.Send(jsonCode, SocketClientService.InfoType.Command);
                            }
                        }
                    }
                    break;
                case ServiceMode.Display:
                    {
                        if (Config.TcpMirrorDownEnabled)
                        {
                            // Unlike the up path, the synchronize manager is started before the
                            // start command is sent.
                            StartTcpSynchronizeManager();

                            string jsonCode = new JsonFactory().GetStartCallDownTcpJson();
                            _client.Send(jsonCode, SocketClientService.InfoType.Command);
                        }
                        else
                        {
                            string jsonCode = new JsonFactory().GetStartCallJson(
                                                "down",
                                                "");

                            _client.Send(jsonCode, SocketClientService.InfoType.Command);
                        }
                    }
                    break;
            }

        }
    }
}
