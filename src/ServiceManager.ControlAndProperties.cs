/*
 * Holds the bindable state of ServiceManager and the helpers that act on it. Most properties store
 * through SetField, and some setters also push the value into whichever windows are open or derive
 * a quality flag from it. WebsocketTest and HttpTest probe whether a receiver is reachable, one by
 * a WebSocket exchange and one by a UDP request that makes the peer fetch a URL from the local
 * HTTP service. Control-role changes go to the host as command JSON through _client and end in
 * CloseSynchronize, which may stop the display service. Other code here resets state, marks group
 * edges in the mirror grid, follows virtual-desktop switches and keeps a most-recent-first list of
 * pairing codes in user settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WebRtc.NET.Utils;
using LormeLix.View;
using LormeLix.Properties;
using WindowsDesktop;
using Application = System.Windows.Application;

namespace LormeLix
{
    public partial class ServiceManager : Notifier
    {
        /// <summary>
        /// Starts true, and ResetSettings sets it back to true, so capture is on unless something
        /// turns it off.
        /// </summary>
        private bool _captureEnabled = true;
        private bool _isSupportScreenshot;
        private bool _isLandscape;
        private bool _isSupportByom;
        private bool _isController;
        private string _controlMode;
        private string _supportMode;
        private string _splitMode;
        private int _splitCount;
        private bool _mirrorConfirm;
        private bool _connectionWindow;
        private bool _mirrorConfirmEnable;
        private bool _connectionWindowEnable;
        private bool _synchronizationEnable;
        /// <summary>
        /// Both synchronize flags start true; ResetSettings sets them back to true, and
        /// CloseSynchronize reads them to decide whether to stop the display service.
        /// </summary>
        private bool _synchronizeEnabled = true;
        private bool _synchronizePermission = true;
        private bool _amsEnabled;
        private bool _isRestrictedUser;
        private bool _isForeground;
        private int _deviceCount;
        private bool _isControlMenuOpen;
        /// <summary>
        /// Holds the code as the ParingCode setter stores it, with every space removed.
        /// </summary>
        private string _paringCode;
        private bool _doNotDisturb;
        private bool _cameraEnabled;
        private bool _extendedDesktop;
        private string _testIp;
        private string _testName;
        private int _testCount;
        private TestType _testType;
        /// <summary>
        /// Derived from TestCount by the TestCount setter and not set anywhere else in this file.
        /// </summary>
        private int _testPersentage;
        private int _pingSendCount;
        private int _pingReceiveCount;
        private int _pingLoss;
        private bool _pingLossQuality;
        private int _pingRoundTripTime;
        private bool _pingRoundTripTimeQuality;
        private double _downloadMbps;
        private bool _downloadQuality;
        private bool _downloadResult;
        /// <summary>
        /// Log upload starts enabled.
        /// </summary>
        private bool _logUploadEnable = true;
        private bool _isResumeCapture;
        private bool _deviceClosed;
        private bool _getHostDisconnect;
        private ObservableCollection<ScanModeInfo> _basicPortTestList;
        private ObservableCollection<ScanModeInfo> _mediaShareTestList;
        private ObservableCollection<ScanModeInfo> _castSyncTestList;
        private ObservableCollection<ScanModeInfo> _byomTestList;
        private ObservableCollection<ScanModeInfo> _searchDeviceTestList;
        private ObservableCollection<ScanModeInfo> _miracastTestList;
        private ObservableCollection<ScanModeInfo> _chromecastTestList;
        private bool _paringCodeConnectEnable;
        private string _deviceName;
        private string _filterDeviceName;
        private bool _isSpecifiedWindow;
        private State _pickerState;
        /// <summary>
        /// Capture and BYOM items start as empty objects rather than null, so bindings have an
        /// object from the start; ResetSettings later swaps ByomItem for a new empty one.
        /// </summary>
        private MirrorItem _captureItem = new MirrorItem();
        private ByomItem _byomItem = new ByomItem();
        private nint _winEventHook;
        private nint _clientCanvasHandle;
        private nint _instaShare2Handle;
        private nint _extendScreenHandle;
        private bool _isReconnectSameHost;
        private int _isReconnectCount;
        private bool _isChangeCaptureItem;
        /// <summary>
        /// The lists and device selections also start as empty objects, so callers can add to them
        /// or read them before anything has been assigned.
        /// </summary>
        private List<string> _dialogFileNames = new List<string>();
        private List<MediaInfo> _urlListBackup = new List<MediaInfo>();
        private bool _isDownloading;
        private bool _canDownload;
        private int _indexBackup;
        private DeviceInfo _selectCamera = new DeviceInfo();
        private DeviceInfo _selectMic = new DeviceInfo();

        #region Websocket
        /// <summary>
        /// Returns true only if the endpoint sends back any message; an error, a close, a failed
        /// send or Config.ScanPortTimeout running out gives false. The first of these to fire
        /// settles the result and later ones change nothing. Connection failures show up as false
        /// rather than as exceptions.
        /// </summary>
        private async Task<bool> WebsocketTest(string ip, int port)
        {
            // Every callback below completes this source with TrySetResult, so only the first
            // outcome counts. For example, if a reply arrives and the socket then closes in
            // finally, the method still returns true.
            var tcs = new TaskCompletionSource<bool>();
            // The timer starts here, before the connect, so the timeout covers connecting, the
            // handshake and the reply together.
            CancellationTokenSource timeoutCts = new CancellationTokenSource(Config.ScanPortTimeout);
            WebSocketSharp.WebSocket? webSocket = null;

            // When the timer runs out, this callback resolves the test as false unless another
            // outcome has already settled it.
            timeoutCts.Token.Register(() =>
            {
                Log.srvlog.Debug($"[WebsocketTest] Timeout port {port}");
                tcs.TrySetResult(false);
            });

            try
            {
                string url = $"ws://{ip}:{port}/";

                Log.srvlog.Debug($"[WebsocketTest] Connect {url}");
                webSocket = new WebSocketSharp.WebSocket(url);

                // The payload is not inspected: any text or binary message counts, whether or not
                // it answers socketHi.
                webSocket.OnMessage += (sender, e) =>
                {
                    tcs.TrySetResult(true); // 收到訊息 -> 視為成功
                    Log.srvlog.Debug($"[WebsocketTest] receive data from port {port}");
                };

                webSocket.OnError += (sender, e) =>
                {
                    Log.srvlog.Debug($"[WebsocketTest] Error port {port}: {e.Message}");
                    if (e.Exception != null)
                    {
                        Log.srvlog.Debug($"[WebsocketTest] Error port {port} exception: {e.Exception}");
                    }
                    tcs.TrySetResult(false); // 發生錯誤 -> 視為失敗

                };

                // A close during connect or after the greeting counts as failure only if nothing
                // settled the result earlier.
                webSocket.OnClose += (sender, e) =>
                {
                    Log.srvlog.Debug($"[WebsocketTest] Close port {port}: {e.Code} {e.Reason} Clean={e.WasClean}");

                    tcs.TrySetResult(false);     // 關閉 -> 視為失敗

                };

                // Connection failures arrive through OnError or OnClose rather than as exceptions
                // here. ConnectAsync starts a delegate's BeginInvoke, which .NET does not support,
                // so the blocking Connect runs on a pool thread instead. socketHi goes out once
                // Connect has returned: an ack that came back while OnOpen still ran would be
                // dispatched through BeginInvoke too, and lost.
                _ = Task.Run(() =>
                {
                    webSocket.Connect();
                    // If Connect did not reach Open, nothing is sent; the result then comes from
                    // OnError, OnClose or the timeout.
                    if (webSocket.ReadyState != WebSocketSharp.WebSocketState.Open)
                    {
                        return;
                    }

                    try
                    {
                        // Only sent once the socket is open; the reply to this greeting is what
                        // normally makes the test pass.
                        webSocket.Send(Config.socketHi);
                        Log.srvlog.Debug($"[WebsocketTest] Send {Config.socketHi} to port {port}");
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Debug($"[WebsocketTest] Send to port {port} error: {ex.Message}");
                        tcs.TrySetResult(false);

                    }
                });

                // Returns as soon as any source settles the result, without waiting for the
                // background connect task to finish.
                return await tcs.Task;
            }
            catch (Exception ex)
            {
                // Reached only for exceptions thrown while building the socket or wiring its
                // handlers; later failures arrive through the callbacks.
                Log.srvlog.Debug($"[WebsocketTest] Exception port {port}: {ex.Message}");
                return false;
            }
            finally
            {
                // Disposing the source stops the timeout timer once a result is in, so its
                // callback no longer fires.
                timeoutCts.Dispose();
                if (webSocket != null)
                {
                    try
                    {
                        // Close runs on every exit path and may throw on a socket that never
                        // opened, so errors are only logged and the result stays as it was.
                        webSocket.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Debug($"[WebsocketTest] Close port {port} error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Sends a JSON request over UDP to ip on Config.udpBroadcastPort. The request carries a
        /// fresh test URL on this machine, and the method then waits for the peer's UDP reply. It
        /// returns true only if a reply with the expected type and the url_test action reports
        /// result "success". An empty Util.TestIPByHost, a bind or send exception, or running past
        /// Config.HttpTestTimeout all give false.
        /// </summary>
        private async Task<bool> HttpTest(string ip)
        {
            // The receiver fetches the test URL from the program's HTTP service, which otherwise
            // listens only while a picture or video share runs.
            bool httpStarted = !HttpService.IsRunning;
            try
            {
                // httpStarted is true only when the service was stopped on entry, so this call
                // starts it and finally stops it again; a service already running for a share is
                // left running.
                if (httpStarted)
                {
                    HttpService.Start(null, null, null);
                }
                // Binds the local socket to the same port the request goes to, so the peer's reply
                // to that port reaches this client. Using disposes it on every return. If the port
                // is already taken, the bind throws and the catch returns false.
                using var client = new UdpClient(Config.udpBroadcastPort);

                // Util.TestIPByHost must already be set from the host; without it nothing is sent,
                // and finally still stops a service this call started.
                if(Util.TestIPByHost == string.Empty)
                {
                    Log.srvlog.Debug($"[HttpTest] Not receive client ip from host");
                    return false;
                }

                string url = $"http://{Util.TestIPByHost}/test/{Guid.NewGuid().ToString()}";

                Log.srvlog.Debug($"[HttpTest] test url: {url}");

                string json = new JsonFactory().GetNetworkTestHttpJson(url);
                byte[] buffer = Encoding.UTF8.GetBytes(json);

                await client.SendAsync(buffer, buffer.Length, new IPEndPoint(IPAddress.Parse(ip), Config.udpBroadcastPort));
                Log.srvlog.Debug($"[HttpTest] send {json}");

                // The overall deadline is measured from the moment the request was sent.
                DateTime startTime = DateTime.Now;

                while (true)
                {
                    // Despite its name, this holds the time elapsed since sending; once it exceeds
                    // Config.HttpTestTimeout milliseconds, the loop gives up.
                    var timeRemaining = DateTime.Now - startTime;

                    if (timeRemaining.TotalMilliseconds > Config.HttpTestTimeout)
                    {
                        Log.srvlog.Debug("[HttpTest] timeout");
                        return false;
                    }

                    var receiveTask = client.ReceiveAsync();
                    // Each receive races a fresh full-length delay. A wait with no packet at all
                    // ends the test, while a packet that does not match starts another wait. With
                    // a 5000 ms timeout and an unrelated packet at 4000 ms, the top check (4000 <
                    // 5000) allows a further wait of up to 5000 ms, so the total can reach about
                    // 9000 ms.
                    var completedTask = await Task.WhenAny(receiveTask, Task.Delay(Config.HttpTestTimeout));

                    if (completedTask == receiveTask)
                    {
                        // Reading Result does not block here, because WhenAny has already reported
                        // this task as complete.
                        string receivedJson = Encoding.UTF8.GetString(receiveTask.Result.Buffer);

                        Log.srvlog.Debug($"[HttpTest] receive {receivedJson}");

                        var jsonObject = new LitJson.JsonData();

                        try
                        {
                            // A packet that is not valid JSON is skipped, and the loop keeps
                            // waiting within the deadline.
                            jsonObject = LitJson.JsonMapper.ToObject(receivedJson);
                        }
                        catch
                        {
                            continue;
                        }
                        
                        // Only a packet whose type and action both match ends the loop; any other
                        // JSON on the port is ignored.
                        if (jsonObject["type"].ToString() == "instashare2_network_test" && jsonObject.ContainsKey("action") && jsonObject["action"].ToString() == "url_test")
                        {
                            // A missing result key, or any value other than "success", makes the
                            // test fail.
                            return jsonObject.ContainsKey("result") && jsonObject["result"].ToString() == "success";
                        }
                    }
                    else
                    {
                        Log.srvlog.Debug("[HttpTest] timeout");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Debug($"[HttpTest] Exception {ex.Message}");
                return false;
            }
            finally
            {
                if (httpStarted)
                {
                    HttpService.Stop();
                }
            }
        }
        #endregion

        #region Control list
        /// <summary>
        /// Sets _controlRequest to mark a request as pending, then sends the control request
        /// command to the host through _client.
        /// </summary>
        public void SendControlRequest()
        {
            _controlRequest = true;
            string json = new JsonFactory().GetControlRequestJson();
            _client.Send(json, SocketClientService.InfoType.Command);
        }
        /// <summary>
        /// Sends every field of the device entry; Status goes out as its integer value.
        /// </summary>
        public void SendClientRefresh(ControlDeviceInfo info)
        {
            string json = new JsonFactory().GetClientRefreshJson(info.Name, info.IP, (int)info.Status, info.Annotation, info.Touch, info.Visible, info.Uid, info.DisplayIndex);
            _client.Send(json, SocketClientService.InfoType.Command);
        }
        /// <summary>
        /// The current IsForeground value goes out together with the two settings passed in.
        /// </summary>
        public void SendHostRefresh(bool mirrorConfirm, bool connectionWindow)
        {
            string json = new JsonFactory().GetHostRefreshJson(mirrorConfirm, connectionWindow, IsForeground);
            _client.Send(json, SocketClientService.InfoType.Command);
        }
        public void SendHostRefreshMode(string mode, string ip, string name, string uid)
        {
            string json = new JsonFactory().GetHostRefreshModeJson(mode, ip, name, uid);
            _client.Send(json, SocketClientService.InfoType.Command);
        }
        /// <summary>
        /// IsController is cleared before CloseSynchronize runs, because that method stops the
        /// display service when synchronizing is disabled and this side is not the controller.
        /// Do-not-disturb is then turned off both locally and on the host, so giving up control
        /// also lifts it.
        /// </summary>
        public void ControlAbandon()
        {
            IsController = false;
            string json = new JsonFactory().GetControlAbandonJson();
            _client.Send(json, SocketClientService.InfoType.Command);
            CloseSynchronize();
            DoNotDisturb = false;
            string json2 = new JsonFactory().GetDoNotDisturbJson(false);
            _client.Send(json2, SocketClientService.InfoType.Command);
        }
        public void ControlTransfer(ControlDeviceInfo info)
        {
            // When the target's IP equals Util.IPByHost, the transfer is handled as an abandon
            // instead, which also clears do-not-disturb.
            if (info.IP == Util.IPByHost)
            {
                ControlAbandon();
            }
            else
            {
                // Unlike ControlAbandon, this branch leaves DoNotDisturb as it is and sends only
                // the transfer command.
                IsController = false;
                string json = new JsonFactory().GetControlTransferJson(info.Name, info.IP, info.Uid);
                _client.Send(json, SocketClientService.InfoType.Command);
                CloseSynchronize();
            }
        }
        /// <summary>
        /// Changes local state only and sends nothing to the host. It collapses the control grid in
        /// the main window before running the same synchronize check as the other paths.
        /// </summary>
        private void ControlRelease()
        {
            IsController = false;
            ((MainWindow)Application.Current.MainWindow).SetGridControlCollapsed();
            CloseSynchronize();
        }
        /// <summary>
        /// Mirror-like statuses (Mirror, TxButton, Airplay, Miracast, Chromecast, Webcasting) share
        /// ControlMirrorList, while Receive and Connect each have their own list. Any other status
        /// gets a new empty collection that nothing binds to, so items added to it are not shown.
        /// The dictionary is rebuilt on every call.
        /// </summary>
        private ObservableCollection<ControlDeviceInfo> GetControlDeviceList(Status status)
        {
            var dict = new Dictionary<Status, ObservableCollection<ControlDeviceInfo>>
            {
                { Status.Mirror,        ControlMirrorList   },
                { Status.TxButton,      ControlMirrorList   },
                { Status.Airplay,       ControlMirrorList   },
                { Status.Miracast,      ControlMirrorList   },
                { Status.Chromecast,    ControlMirrorList   },
                { Status.Webcasting,    ControlMirrorList   },
                { Status.Receive,       ControlReceiveList  },
                { Status.Connect,       ControlConnectList  },
            };

            return dict.TryGetValue(status, out var list) ? list : new ObservableCollection<ControlDeviceInfo>();
        }

        /// <summary>
        /// Empties all three lists in place, so bound views get change notifications instead of
        /// losing their source.
        /// </summary>
        private void ClearControlDeviceList()
        {
            ControlMirrorList.Clear();
            ControlReceiveList.Clear();
            ControlConnectList.Clear();
        }
        /// <summary>
        /// These auto-properties raise no change notification, so replacing a collection is not
        /// reported to bindings; only changes made inside the existing collection are.
        /// </summary>
        public ObservableCollection<ControlDeviceInfo> ControlMirrorList { get; set; } = new ObservableCollection<ControlDeviceInfo>();
        public ObservableCollection<ControlDeviceInfo> ControlReceiveList { get; set; } = new ObservableCollection<ControlDeviceInfo>();
        public ObservableCollection<ControlDeviceInfo> ControlConnectList { get; set; } = new ObservableCollection<ControlDeviceInfo>();

        #endregion

        #region Sort DataGrid
        /// <summary>
        /// Sorts the mirror grid's view by Status and marks where each status group begins and
        /// ends. Row templates can then style group edges. The flags are written onto the
        /// ControlDeviceInfo items themselves.
        /// </summary>
        private void SetIsFirstOrLastMemberInGroup()
        {
            DataGrid dataGrid = ((MainWindow)Application.Current.MainWindow).DataGridMirrorList;

            // A sort description is added on each call; the view applies the descriptions in the
            // order they were added.
            dataGrid.Items.SortDescriptions.Add(new SortDescription("Status", ListSortDirection.Ascending));

            if (dataGrid.Items.Count > 0)
            {
                // Enumerating Items follows the sorted view order, not the order of the source
                // collection.
                ControlDeviceInfo[] controlDeviceInfos = dataGrid.Items.Cast<ControlDeviceInfo>().ToArray();

                // The first item always opens a group and the last always closes one; the loop
                // below never writes these two flags, so they are set here. A single item is both
                // first and last, and the loop does not run.
                controlDeviceInfos.First().IsFirstMemberInGroup = true;
                controlDeviceInfos.Last().IsLastMemberInGroup = true;
                // Two indexes walk in opposite directions for n-1 steps. fromEnd compares each
                // item with the one before it to set IsFirstMemberInGroup, and fromStart compares
                // each item with the one after it to set IsLastMemberInGroup.
                for (int fromEnd = controlDeviceInfos.Count() - 1, fromStart = 0; fromEnd > 0 && fromStart < controlDeviceInfos.Count() - 1; fromEnd--, fromStart++)
                {
                    // Example with statuses [A,A,B]: item 2 differs from item 1, so it is first;
                    // item 1 matches item 0, so it is not first. From the other side, item 0 is
                    // not last and item 1 is last. Group A is items 0–1 and B is item 2.
                    controlDeviceInfos[fromEnd].IsFirstMemberInGroup = (controlDeviceInfos[fromEnd].Status == controlDeviceInfos[fromEnd - 1].Status) ? false : true;
                    controlDeviceInfos[fromStart].IsLastMemberInGroup = (controlDeviceInfos[fromStart].Status == controlDeviceInfos[fromStart + 1].Status) ? false : true;
                }
            }
        }
        #endregion

        #region Reset
        /// <summary>
        /// Returns per-session state to its defaults when the session ends. A running download is
        /// cancelled first. The flags go back to the same values as the field initializers, and the
        /// WebRTC close event is signalled. _renderWindow is used without a null check, so it must
        /// exist when this is called.
        /// </summary>
        private void ResetSettings()
        {
            if (IsDownloading)
            {
                CancelFileShare();
            }

            // The IsController and CaptureEnabled setters below also push the new values into any
            // open windows.
            IsController = false;
            DoNotDisturb = false;
            SynchronizeEnabled = true;
            SynchronizePermission = true;
            CaptureEnabled = true;
            _webRtcClose.Set();
            _renderWindow.IsAnnotationEnabled = false;
            _renderWindow.IsTouchEnabled = false;
            Util.IPByHost = "";
            Log.srvlog.Info($"reset IPByHost: {Util.IPByHost}");
            // The deep copy is taken before ByomItem is replaced, so _byomItemBackup keeps the old
            // values and is separate from the new empty item.
            _byomItemBackup = ByomItem.DeepCopy(ByomItem);
            ByomItem = new ByomItem();
        }
        /// <summary>
        /// Unchecks all five home-page mode buttons, closes the media share window and the client
        /// canvas if they exist, and unlocks the service so another mode can be chosen.
        /// </summary>
        private void ResetHomePage()
        {
            var main = (MainWindow)Application.Current.MainWindow;
            main.ButtonPicture.IsChecked = false;
            main.ButtonVideo.IsChecked = false;
            main.ButtonMirror.IsChecked = false;
            main.ButtonCamera.IsChecked = false;
            main.ButtonReceive.IsChecked = false;
            _mediaShareWindow?.Close();
            ClientCanvas?.Close();
            main.IsServiceLocked = false;
        }
        /// <summary>
        /// Does something only in Display mode while the render window is open. A revoked
        /// permission wins and shows the permission dialog. Otherwise, if synchronizing is disabled
        /// and this side is not the controller, the interrupt dialog appears. In both cases the
        /// service stops before the modal dialog blocks.
        /// </summary>
        private void CloseSynchronize()
        {
            if (CurrentMode == ServiceMode.Display && _renderWindow != null && !_renderWindow.IsClosed)
            {
                if (!SynchronizePermission)
                {
                    StopService(false);
                    DialogManager.Register(new Dialog(Properties.Resources.Dialog_Synchronize_Interrupt_Title, Properties.Resources.Dialog_Synchronize_Permission_Description1 + "\n" + Properties.Resources.Dialog_Synchronize_Permission_Description2, "OK", false), DialogManager.Type.Others);
                    DialogManager.Dialog.ShowDialog();
                }
                else if (!SynchronizeEnabled && !IsController)
                {
                    StopService(false);
                    DialogManager.Register(new Dialog(Properties.Resources.Dialog_Synchronize_Interrupt_Title, Properties.Resources.Dialog_Synchronize_Interrupt_Description, "OK", false), DialogManager.Type.Others);
                    DialogManager.Dialog.ShowDialog();
                }
            }
        }
        #endregion

        /// <summary>
        /// Async void, so callers cannot await it. The provider scheduler is taken from the current
        /// synchronization context, so this must run on the UI thread; otherwise creating it throws
        /// and the failure is only logged. The desktop-changed handler is subscribed even when
        /// initialization failed.
        /// </summary>
        private async void InitializeComObjects()
        {
            try
            {
                await VirtualDesktopProvider.Default.Initialize(TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                Log.srvlog.Debug($"Failed to initialize. " + ex.Message);
            }

            // The event is marshalled to the UI dispatcher before the canvas is touched. The
            // canvas follows the user to the new desktop only while it is open.
            VirtualDesktop.CurrentChanged += (sender, args) =>
            {
                Log.srvlog.Debug($"Desktop changed: {args.NewDesktop.Id}");

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ClientCanvas != null && ClientCanvas.IsClosed == false)
                    {
                        ClientCanvas.MoveToDesktop(args.NewDesktop);
                    }
                }));
            };
        }

        #region Http registration
        /// <summary>
        /// Returns true when the HTTP URL reservation already exists. Otherwise it shows the
        /// administrator dialog modally and returns false.
        /// </summary>
        private bool CheckHttpUrlReserved()
        {
            if(Util.IsHttpUrlReserved())
            {
                return true;
            }

            DialogManager.Register(new Dialog(Properties.Resources.Dialog_Admin_Title, Properties.Resources.Dialog_Admin_Description, "OK", false), DialogManager.Type.Others);
            DialogManager.Dialog.ShowDialog();

            return false;
        }
        #endregion

        #region Version
        public string Version
        {
            get => "v1.11.0.0";
        }
        #endregion

        #region CaptureEnabled
        /// <summary>
        /// Raises no change notification of its own. Every set pushes the value to each window that
        /// currently exists; the webcam window also needs a non-null Service.
        /// </summary>
        public bool CaptureEnabled
        {
            get => _captureEnabled;
            set
            {
                _captureEnabled = value;
                if (_renderWindow != null)
                {
                    _renderWindow.CaptureEnabled = value;
                }
                if (ClientCanvas != null)
                {
                    ClientCanvas.CaptureEnabled = value;
                }
                if (_mediaShareWindow != null)
                {
                    _mediaShareWindow.Service.CaptureEnabled = value;
                }
                if (_webcamWindow != null && _webcamWindow.Service != null)
                {
                    _webcamWindow.Service.CaptureEnabled = value;
                }
            }
        }
        #endregion

        #region IsSupportScreenshot

        public bool IsSupportScreenshot
        {
            get => _isSupportScreenshot;
            set => SetField(ref _isSupportScreenshot, value);
        }
        public bool IsLandscape
        {
            get => _isLandscape;
            set => SetField(ref _isLandscape, value);
        }

        #endregion

        #region IsSupportByom

        public bool IsSupportByom
        {
            get => _isSupportByom;
            set => SetField(ref _isSupportByom, value);
        }

        #endregion

        #region IsController
        /// <summary>
        /// SetField's result is ignored, so the value is pushed to the render window and the media
        /// share service on every set, even when it has not changed.
        /// </summary>
        public bool IsController
        {
            get => _isController;
            set
            {
                SetField(ref _isController, value);
                if (_renderWindow != null)
                {
                    _renderWindow.IsController = value;
                }
                if (_mediaShareWindow != null)
                {
                    _mediaShareWindow.Service.IsController = value;
                }
            }
        }
        #endregion

        #region ControlMode

        public string ControlMode
        {
            get => _controlMode;
            set => SetField(ref _controlMode, value);
        }

        #endregion

        #region SupportMode

        public string SupportMode
        {
            get => _supportMode;
            set => SetField(ref _supportMode, value);
        }

        #endregion

        #region SplitMode

        public string SplitMode
        {
            get => _splitMode;
            set => SetField(ref _splitMode, value);
        }

        #endregion

        #region SplitCount

        public int SplitCount
        {
            get => _splitCount;
            set => SetField(ref _splitCount, value);
        }

        #endregion

        #region Settings
        #region MirrorConfirm

        public bool MirrorConfirm
        {
            get => _mirrorConfirm;
            set => SetField(ref _mirrorConfirm, value);
        }

        #endregion

        #region ConnectionWindow

        public bool ConnectionWindow
        {
            get => _connectionWindow;
            set => SetField(ref _connectionWindow, value);
        }

        #endregion

        #region MirrorConfirmEnable

        public bool MirrorConfirmEnable
        {
            get => _mirrorConfirmEnable;
            set => SetField(ref _mirrorConfirmEnable, value);
        }

        #endregion

        #region ConnectionWindowEnable

        public bool ConnectionWindowEnable
        {
            get => _connectionWindowEnable;
            set => SetField(ref _connectionWindowEnable, value);
        }

        #endregion

        #region SynchronizationEnable

        public bool SynchronizationEnable
        {
            get => _synchronizationEnable;
            set => SetField(ref _synchronizationEnable, value);
        }

        #endregion
        #region SynchronizeEnabled

        public bool SynchronizeEnabled
        {
            get => _synchronizeEnabled;
            set => SetField(ref _synchronizeEnabled, value);
        }

        #endregion

        #region SynchronizePermission

        public bool SynchronizePermission
        {
            get => _synchronizePermission;
            set => SetField(ref _synchronizePermission, value);
        }

        #endregion
        #endregion

        #region AmsEnabled

        public bool AmsEnabled
        {
            get => _amsEnabled;
            set => SetField(ref _amsEnabled, value);
        }

        #endregion

        #region IsRestrictedUser

        public bool IsRestrictedUser
        {
            get => _isRestrictedUser;
            set => SetField(ref _isRestrictedUser, value);
        }

        #endregion

        #region IsForeground

        public bool IsForeground
        {
            get => _isForeground;
            set => SetField(ref _isForeground, value);
        }
        #endregion

        #region DeviceCount

        public int DeviceCount
        {
            get => _deviceCount;
            set => SetField(ref _deviceCount, value);
        }

        #endregion

        #region IsControlMenuOpen

        public bool IsControlMenuOpen
        {
            get => _isControlMenuOpen;
            set => SetField(ref _isControlMenuOpen, value);
        }

        #endregion

        #region ParingCode

        /// <summary>
        /// Every space is stripped before storing, so "123 456" becomes "123456". Assigning null
        /// throws, because Replace is called on the value.
        /// </summary>
        public string ParingCode
        {
            get => _paringCode;
            set => SetField(ref _paringCode, value.Replace(" ", ""));
        }

        #endregion

        #region DoNotDisturb

        public bool DoNotDisturb
        {
            get => _doNotDisturb;
            set => SetField(ref _doNotDisturb, value);
        }

        #endregion

        #region CameraEnabled

        public bool CameraEnabled
        {
            get => _cameraEnabled;
            set => SetField(ref _cameraEnabled, value);
        }

        #endregion

        #region ExtendedDesktop
        public bool ExtendedDesktop
        {
            get => _extendedDesktop;
            set 
            {
                // Util.EnableIdd runs on every assignment, including one that does not change the
                // value.
                SetField(ref _extendedDesktop, value);
                Util.EnableIdd(value);
            }
        }
        #endregion
        #region TestIp

        public string TestIp
        {
            get => _testIp;
            set => SetField(ref _testIp, value);
        }

        #endregion

        #region TestName

        public string TestName
        {
            get => _testName;
            set => SetField(ref _testName, value);
        }

        #endregion

        #region TestCount

        public int TestCount
        {
            get => _testCount;
            set
            {
                SetField(ref _testCount, value);
                // Integer percentage of Config.NetworkTestCount, rounded down: with a count of 3,
                // a TestCount of 1 gives 33 and 3 gives 100. A NetworkTestCount of zero would
                // throw when dividing.
                TestPersentage = value * 100 / Config.NetworkTestCount;
            }
        }


        #endregion

        #region TestType

        public TestType TestType
        {
            get => _testType;
            set => SetField(ref _testType, value);
        }

        #endregion

        #region TestPersentage

        public int TestPersentage
        {
            get => _testPersentage;
            set => SetField(ref _testPersentage, value);
        }

        #endregion

        #region PingSendCount

        public int PingSendCount
        {
            get => _pingSendCount;
            set => SetField(ref _pingSendCount, value);
        }

        #endregion

        #region PingReceiveCount

        public int PingReceiveCount
        {
            get => _pingReceiveCount;
            set => SetField(ref _pingReceiveCount, value);
        }

        #endregion

        #region PingLoss

        public int PingLoss
        {
            get => _pingLoss;
            set
            {
                SetField(ref _pingLoss, value);
                // A loss of 25 or less counts as good quality; 26 does not.
                PingLossQuality = value <= 25;
            }
        }

        #endregion

        #region PingLossQuality

        public bool PingLossQuality
        {
            get => _pingLossQuality;
            set => SetField(ref _pingLossQuality, value);
        }

        #endregion

        #region PingRoundTripTime

        public int PingRoundTripTime
        {
            get => _pingRoundTripTime;
            set
            {
                SetField(ref _pingRoundTripTime, value);
                // A round-trip time of 50 or less counts as good quality; 51 does not.
                PingRoundTripTimeQuality = value <= 50;
            }
        }

        #endregion

        #region PingRoundTripTimeQuality

        public bool PingRoundTripTimeQuality
        {
            get => _pingRoundTripTimeQuality;
            set => SetField(ref _pingRoundTripTimeQuality, value);
        }

        #endregion

        #region DownloadMbps

        public double DownloadMbps
        {
            get => _downloadMbps;
            set
            {
                SetField(ref _downloadMbps, value);
                // A download speed of 30 Mbps or more counts as good quality, so 29.9 does not.
                DownloadQuality = value >= 30d;
            }
        }

        #endregion

        #region DownloadQuality

        public bool DownloadQuality
        {
            get => _downloadQuality;
            set => SetField(ref _downloadQuality, value);
        }

        #endregion

        #region DownloadResult

        public bool DownloadResult
        {
            get => _downloadResult;
            set => SetField(ref _downloadResult, value);
        }

        #endregion

        #region LogUploadEnable

        public bool LogUploadEnable
        {
            get => _logUploadEnable;
            set => SetField(ref _logUploadEnable, value);
        }

        #endregion

        #region IsResumeCapture

        public bool IsResumeCapture
        {
            get => _isResumeCapture;
            set => SetField(ref _isResumeCapture, value);
        }

        #endregion

        #region DeviceClosed

        public bool DeviceClosed
        {
            get => _deviceClosed;
            set => SetField(ref _deviceClosed, value);
        }

        #endregion

        #region GetHostDisconnect

        public bool GetHostDisconnect
        {
            get => _getHostDisconnect;
            set => SetField(ref _getHostDisconnect, value);
        }
        #endregion

        #region Test
        /// <summary>
        /// Each test list is swapped as a whole through SetField so bindings pick up the new
        /// collection; its items are added elsewhere.
        /// </summary>
        public ObservableCollection<ScanModeInfo> BasicPortTestList
        {
            get => _basicPortTestList;
            set => SetField(ref _basicPortTestList, value);
        }
        public ObservableCollection<ScanModeInfo> MediaShareTestList
        {
            get => _mediaShareTestList;
            set => SetField(ref _mediaShareTestList, value);
        }

        public ObservableCollection<ScanModeInfo> CastSyncTestList
        {
            get => _castSyncTestList;
            set => SetField(ref _castSyncTestList, value);
        }

        public ObservableCollection<ScanModeInfo> ByomTestList
        {
            get => _byomTestList;
            set => SetField(ref _byomTestList, value);
        }

        public ObservableCollection<ScanModeInfo> SearchDeviceTestList
        {
            get => _searchDeviceTestList;
            set => SetField(ref _searchDeviceTestList, value);
        }

        public ObservableCollection<ScanModeInfo> MiracastTestList
        {
            get => _miracastTestList;
            set => SetField(ref _miracastTestList, value);
        }

        public ObservableCollection<ScanModeInfo> ChromecastTestList
        {
            get => _chromecastTestList;
            set => SetField(ref _chromecastTestList, value);
        }
        #endregion

        /// <summary>
        /// A plain auto-property that raises no change notification.
        /// </summary>
        public string SelectedItemValue { get; set; }

        #region ParingCodeConnectEnable

        public bool ParingCodeConnectEnable
        {
            get => _paringCodeConnectEnable;
            set => SetField(ref _paringCodeConnectEnable, value);
        }

        #endregion

        #region DeviceName

        public string DeviceName
        {
            get => _deviceName;
            set => SetField(ref _deviceName, value);
        }

        #endregion

        #region FilterDeviceName

        public string FilterDeviceName
        {
            get => _filterDeviceName;
            set => SetField(ref _filterDeviceName, value);
        }

        #endregion

        #region Paring Code

        private ObservableCollection<ParingCode> _paringCodeList = new ObservableCollection<ParingCode>();

        public ObservableCollection<ParingCode> ParingCodeList
        {
            get => _paringCodeList;
            set => SetField(ref _paringCodeList, value);
        }

        /// <summary>
        /// Restores the newest saved code (Record keeps the newest at index 0) through the
        /// ParingCode setter, so spaces are stripped, and enables connecting. With no saved codes,
        /// nothing changes.
        /// </summary>
        private void SetPairingCode()
        {
            if (Properties.Settings.Default.ParingCodeList.Count > 0)
            {
                ParingCode = Properties.Settings.Default.ParingCodeList[0];
                ParingCodeConnectEnable = true;
            }
        }

        /// <summary>
        /// Keeps a most-recent-first history of up to five codes and saves it to user settings.
        /// With [A,B,C,D,E], recording C gives [C,A,B,D,E], and recording F drops E to give
        /// [F,A,B,C,D]. Duplicates are never added.
        /// </summary>
        public void Record(string code)
        {
            if (ParingCodeList.Select(x => x.Value).Contains(code))
            {
                var item = ParingCodeList.Where(x => x.Value == code).First();
                ParingCodeList.Move(ParingCodeList.IndexOf(item), 0);
            }
            else
            {
                // Eviction happens only when the list holds exactly five codes, which makes room
                // for the new one at the front.
                if (ParingCodeList.Count == 5)
                {
                    ParingCodeList.RemoveAt(ParingCodeList.Count - 1);
                }

                ParingCodeList.Insert(0, new ParingCode { Value = code });
            }

            // The saved collection is rebuilt from scratch so its order matches the list exactly
            // before Save writes it out.
            Properties.Settings.Default.ParingCodeList = new StringCollection();
            foreach (ParingCode item in ParingCodeList)
            {
                Properties.Settings.Default.ParingCodeList.Add(item.Value);
            }
            Properties.Settings.Default.Save();
        }

        #endregion

        #region IsSpecifiedWindow

        public bool IsSpecifiedWindow
        {
            get => _isSpecifiedWindow;
            set => SetField(ref _isSpecifiedWindow, value);
        }

        #endregion

        #region PickerState

        public State PickerState
        {
            get => _pickerState;
            set => SetField(ref _pickerState, value);
        }

        #endregion

        #region CaptureItem

        public MirrorItem CaptureItem
        {
            get => _captureItem;
            set => SetField(ref _captureItem, value);
        }

        #endregion

        #region ByomItem

        public ByomItem ByomItem
        {
            get => _byomItem;
            set => SetField(ref _byomItem, value);
        }

        #endregion

        #region WinEventHook

        public nint WinEventHook
        {
            get => _winEventHook;
            set => SetField(ref _winEventHook, value);
        }

        #endregion

        #region ClientCanvasHandle

        public nint ClientCanvasHandle
        {
            get => _clientCanvasHandle;
            set => SetField(ref _clientCanvasHandle, value);
        }

        #endregion

        #region InstaShare2Handle

        public nint InstaShare2Handle
        {
            get => _instaShare2Handle;
            set => SetField(ref _instaShare2Handle, value);
        }

        #endregion

        #region ExtendScreenHandle

        public nint ExtendScreenHandle
        {
            get => _extendScreenHandle;
            set => SetField(ref _extendScreenHandle, value);
        }

        #endregion

        #region IsReconnectSameHost

        public bool IsReconnectSameHost
        {
            get => _isReconnectSameHost;
            set => SetField(ref _isReconnectSameHost, value);
        }

        #endregion

        #region IsReconnectCount

        public int IsReconnectCount
        {
            get => _isReconnectCount;
            set => SetField(ref _isReconnectCount, value);
        }

        #endregion

        #region IsChangeCaptureItem

        public bool IsChangeCaptureItem
        {
            get => _isChangeCaptureItem;
            set => SetField(ref _isChangeCaptureItem, value);
        }

        #endregion

        #region DialogFileNames

        /// <summary>
        /// Swapping the list fires a change notification, but adding to or removing from the
        /// existing list does not.
        /// </summary>
        public List<string> DialogFileNames
        {
            get => _dialogFileNames;
            set => SetField(ref _dialogFileNames, value);
        }

        #endregion

        #region UrlListBackup

        public List<MediaInfo> UrlListBackup
        {
            get => _urlListBackup;
            set => SetField(ref _urlListBackup, value);
        }

        #endregion

        #region IsDownloading

        public bool IsDownloading
        {
            get => _isDownloading;
            set => SetField(ref _isDownloading, value);
        }

        #endregion

        #region CanDownload

        public bool CanDownload
        {
            get => _canDownload;
            set => SetField(ref _canDownload, value);
        }

        #endregion

        #region IndexBackup

        public int IndexBackup
        {
            get => _indexBackup;
            set => SetField(ref _indexBackup, value);
        }

        #endregion

        #region SelectCamera

        public DeviceInfo SelectCamera
        {
            get => _selectCamera;
            set => SetField(ref _selectCamera, value);
        }

        #endregion

        #region SelectMic

        public DeviceInfo SelectMic
        {
            get => _selectMic;
            set => SetField(ref _selectMic, value);
        }

        #endregion
    }
}
