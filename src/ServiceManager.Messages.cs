/*
 * Handles each text message from the host connection in OnClientReceive. The message is parsed as
 * JSON and dispatched on its "type" field, and often again on a nested "cmd", "action", "result",
 * "mediaType" or "switch" field. Handlers update shared ServiceManager state: host size, build
 * model, capability flags, control-device lists and Byom state. Window, dialog and collection work
 * goes onto the WPF dispatcher, using Invoke where the receive path must wait and BeginInvoke
 * elsewhere. Touch mapping reads _buildModel, which only hostInfo sets here, and "answer" and
 * "candidate" are dropped until the WebRTC session reports connected.
 */
using LitJson;
using WebRtc.NET.Utils;
using LormeLix.Properties;
using LormeLix.View;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LormeLix
{
    public partial class ServiceManager : Notifier
    {
        /// <summary>
        /// Connection to the host that replies are sent through; hostInfo also reads its hostIP and
        /// hostPort to find or create the matching HostList entry.
        /// </summary>
        private SocketClientService _client;
        /// <summary>
        /// Supplies the primary display size, its top-left offset and its rotation, which the
        /// hostTouch and hostMultiTouch handlers use to turn host coordinates into local screen
        /// coordinates; while it is null, both touch messages are ignored.
        /// </summary>
        private Direct3D11Service _d3d11Service;
        /// <summary>
        /// Host build model taken from hostInfo; the value "windows" picks the windows match code
        /// and turns on rotation-aware touch mapping, and any other value uses the android match
        /// code and maps touches without rotation.
        /// </summary>
        private string _buildModel = string.Empty;
        /// <summary>
        /// Set while a control request of ours is pending; at "approve" a true value is cleared
        /// silently, while false means control was granted unasked, so a toast is shown. Deny,
        /// cancel and doNotDisturb also clear it.
        /// </summary>
        private bool _controlRequest;
        /// <summary>
        /// Set when a "connection" message with action 0 arrives outside a same-host reconnect; the
        /// queued password-dialog action checks it and returns early, so no password prompt follows
        /// a do-not-disturb rejection.
        /// </summary>
        private bool _isDndConnectionRejected;
        /// <summary>
        /// Comes from hostInfo and feeds HideVisible on control-device entries, which is true only
        /// for Mirror or Cast devices while this flag is set.
        /// </summary>
        private bool _isHighResolution;
        /// <summary>
        /// True between a forwarded "down" and "up" touch action, so the rest of a stroke keeps
        /// going to the canvas touch parser even if it leaves the ink canvas or toolbar area.
        /// </summary>
        private bool _isMouseDown;
        /// <summary>
        /// Set when the user cancels the cast wait dialog; a later cast "approve" then returns at
        /// once instead of starting a share. Nothing in this handler clears it.
        /// </summary>
        private bool _isReqeustCancelled;
        /// <summary>
        /// Receives the touch messages that land on the local ink canvas or toolbar, after the host
        /// coordinates have been shifted into screen space.
        /// </summary>
        private readonly TouchParser _touchParser = new TouchParser();
        /// <summary>
        /// Parses "keyboard" messages; it is called on the dispatcher with Invoke, so key events
        /// are handled one at a time in the order they arrive.
        /// </summary>
        private readonly KeyParser _keyParser;

        /// <summary>
        /// Files offered by the host for sharing; in this handler it is cleared and filled only
        /// through the dispatcher, and each entry's thumbnail may be replaced later by a background
        /// download.
        /// </summary>
        public ObservableCollection<FileSharingInfo> FileSharingList { get; set; } = new ObservableCollection<FileSharingInfo>();

        /// <summary>
        /// Local annotation window; hostTouch does nothing while it is null or closed, and
        /// clearAnnotation clears it if it exists.
        /// </summary>
        public ClientCanvas ClientCanvas { get; set; }

        /// <summary>
        /// Key-code settings object created once with the manager; the getter has no setter, so the
        /// same instance is kept for the manager's lifetime.
        /// </summary>
        public KeyCodeConfig KeyCodeConfig { get; } = new KeyCodeConfig();

        /// <summary>
        /// Entry point for one raw message: cheap pre-filter, JSON parse, then one switch over
        /// "type". Unknown types and unknown nested commands fall through and are ignored. Each
        /// case either returns or breaks, and nothing runs after the switch, so the two have the
        /// same effect.
        /// </summary>
        private void OnClientReceive(SocketClientService context, string msg)
        {
            // Plain substring test before parsing; text without "type" anywhere is dropped without
            // paying for a JSON parse or logging an error.
            if (msg.Contains("type") == false)
            {
                return;
            }

            // Replaced by the parsed object; the empty instance is never used, because a parse
            // failure returns.
            JsonData msgJson = new JsonData();

            try
            {
                // Malformed JSON throws here; the raw message and the error text are logged and
                // the message is dropped, so one bad frame does not stop later ones.
                msgJson = JsonMapper.ToObject(msg);
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("[OnClientReceive] JsonMapper ToObject Error: " + msg);
                Log.srvlog.Error(ex.Message);
                return;
            }

            // Reading "type" assumes the key exists; the substring test above only shows that the
            // text "type" appears somewhere in the message.
            string type = msgJson["type"].ToString();

            switch (type)
            {
                // Password handshake: "authentication" says whether the host wants a password, and
                // "response" carries the outcome of a password the user typed.
                case "connectPassword":
                    string connectPasswordCmd = msgJson["cmd"].ToString();
                    switch (connectPasswordCmd)
                    {
                        case "authentication":
                            // A password prompt is shown only when the host asks for one and this
                            // is not a reconnect to the same host; in any other case client info
                            // is sent straight away.
                            if ((bool)msgJson["action"] && IsReconnectSameHost == false)
                            {
                                // BeginInvoke queues the dialog, so the receive path continues;
                                // the flag check inside runs later and sees a rejection that
                                // arrived in between.
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // A do-not-disturb rejection may have been handled between
                                    // queuing and running; skipping the dialog avoids prompting
                                    // for a connection the host has already refused.
                                    if (_isDndConnectionRejected)
                                    {
                                        return;
                                    }
                                    // Marks the password dialog as open; ShowDialog below is modal
                                    // and blocks this dispatcher action until the dialog closes.
                                    _isShowPasswordDialog = true;
                                    DialogManager.Register(new PasswordDialog(), DialogManager.Type.Password);
                                    DialogManager.Dialog.ShowDialog();
                                    // Only a true result clears the flag here; the "success"
                                    // response below also clears it when it closes the dialog.
                                    if (DialogManager.Dialog.DialogResult == true)
                                    {
                                        _isShowPasswordDialog = false;
                                    }
                                }));
                                return;
                            }
                            else
                            {
                                // No prompt is needed, so the connection continues by sending
                                // client info right away.
                                SetClientInfo(_client);
                                return;
                            }
                        // Outcome of the password the user entered; any result other than
                        // "success" or "failed" is ignored.
                        case "response":
                            string result = msgJson["result"].ToString();
                            switch (result)
                            {
                                // Success closes the current password dialog, sends client info
                                // and then shows the wait-for-connection dialog, in that order.
                                case "success":
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        // Assumes the registered dialog is still the password
                                        // dialog opened by the "authentication" branch.
                                        DialogManager.Dialog.Close();
                                        _isShowPasswordDialog = false;
                                        SetClientInfo(_client);
                                        ShowWaitConnectDialog();
                                    }));
                                    break;
                                // Failure keeps the password dialog open, shows the wrong-password
                                // text, marks every input box red and clears it for another try.
                                case "failed":
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        // Cast to PasswordDialog assumes the current dialog is the
                                        // password prompt, and every child of StackPanelPassword
                                        // is cast to TextBox.
                                        PasswordDialog passwordDialog = (PasswordDialog)DialogManager.Dialog;
                                        passwordDialog.TextBlockWrong.Visibility = Visibility.Visible;
                                        // Clears each digit box and tags it with the red style, so
                                        // the user starts the code again from empty boxes.
                                        foreach (TextBox textbox in passwordDialog.StackPanelPassword.Children)
                                        {
                                            textbox.Tag = PasswordDialog.TagRed;
                                            textbox.Text = string.Empty;
                                        }
                                    }));
                                    break;
                                default:
                                    break;
                            }
                            break;
                    }
                    return;
                // hostInfo has three forms: with "matchCode" it is the first handshake with a
                // version check, with only "ifpName" it renames the host, and with neither it ends
                // the connection.
                case "hostInfo":
                    // Messages from a client that is no longer available are ignored, so a late
                    // hostInfo cannot reopen a closed session.
                    if (context.IsAvailable == false)
                    {
                        return;
                    }
                    // Version handshake: the host's matchCode is compared with the local code for
                    // its build model before any session state is set.
                    if (msgJson.ContainsKey("matchCode"))
                    {
                        // _buildModel is stored before the comparison, so it is already set even
                        // when the version check fails and the connection is dropped.
                        _buildModel = msgJson["buildModel"].ToString();
                        // Only the exact value "windows" selects the windows code; every other
                        // build model, including an empty one, is compared against the android
                        // code.
                        int compareCode = _buildModel == "windows" ? Config.MatchCode["windows"] : Config.MatchCode["android"];
                        // Example: local android code 5 and host code 6 means the host is newer,
                        // so this client must update; host code 4 means the host must update; 5
                        // matches and the session continues.
                        int validateCode = (int)msgJson["matchCode"];
                        // Host code higher than ours: the handler disconnects, tells the user to
                        // update this client, then opens the download link in the default browser.
                        if (validateCode > compareCode)
                        {
                            // Invoke blocks the receive path until the modal dialog closes, so no
                            // later message is handled for a session being torn down.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                Disconnect();
                                DialogManager.Register(new Dialog(Resources.Dialog_Match_Title_ClientUpdate, Resources.Dialog_Match_ClientUpdate, Resources.Dialog_Update, false));
                                DialogManager.Dialog.ShowDialog();
                                // UseShellExecute lets the shell open the link with the registered
                                // browser instead of treating it as an executable path.
                                Process.Start(new ProcessStartInfo(Config.SoftwareDownloadLink) { UseShellExecute = true });
                            }));

                        }
                        else if (validateCode < compareCode)
                        {
                            // Host code lower than ours: the handler disconnects and asks the user
                            // to update the host, with no download offered.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                Disconnect();
                                DialogManager.Register(new Dialog(Resources.Dialog_Match_Title_HostUpdate, Resources.Dialog_Match_HostUpdate, "OK", false));
                                DialogManager.Dialog.ShowDialog();
                            }));
                        }
                        else
                        {
                            // Renames every HostList entry whose IPv4 matches the connected host
                            // and derives the pairing code from that address.
                            foreach (Host host in HostList)
                            {
                                if (host.IPv4 == _client.hostIP)
                                {
                                    host.Name = msgJson["ifpName"].ToString();
                                    // ParingCode is computed from the host address by
                                    // Util.IpToShortCode and is later passed to Record.
                                    ParingCode = Util.IpToShortCode(host.IPv4);
                                }
                            }
                            // int.Parse throws on a missing or non-numeric width or height; the
                            // exception leaves OnClientReceive and nothing below this point runs
                            // for the message.
                            _hostWidth = int.Parse(msgJson["screenWidth"].ToString());
                            _hostHeight = int.Parse(msgJson["screenHeight"].ToString());
                            // Hosts that do not send isSupportScreenshot are treated as supporting
                            // screenshots.
                            if (msgJson.ContainsKey("isSupportScreenshot"))
                            {
                                IsSupportScreenshot = bool.Parse(msgJson["isSupportScreenshot"].ToString());
                            }
                            else
                            {
                                IsSupportScreenshot = true;
                            }
                            // The address the host reports for this client; control-device entries
                            // without a uid are matched against it to find our own row.
                            Util.IPByHost = msgJson["clientIP"].ToString();
                            Log.srvlog.Info(string.Format("hostWidth: {0}, hostHeight: {1}", _hostWidth, _hostHeight));
                            // Video format filtering is switched off for the new session.
                            _filterVideoFormat = false;

                            // Synchronous dispatch: HostList, the main window and the settings
                            // change before the receive path handles the next message.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                                Log.srvlog.Info($"[HostList] Current hosts ({HostList.Count}): {string.Join(", ", HostList.Select(h => $"{h.Name}({h.IPv4})"))}");
                                
                                // A missing uid becomes an empty string, and an empty uid never
                                // counts as a saved favorite.
                                string receivedUid = msgJson.ContainsKey("uid") ? msgJson["uid"].ToString() : "";
                                bool isAlreadyFavorite = false;
                                // Favorite status comes from the saved FavoriteDeviceList by uid,
                                // so a host whose IP changed is still recognised as a favorite.
                                if (!string.IsNullOrEmpty(receivedUid) && Settings.Default.FavoriteDeviceList.Any(x => x.Uid == receivedUid))
                                {
                                    isAlreadyFavorite = true;
                                }

                                // A host is added only when no entry has the same IPv4, so
                                // repeated handshakes with one host do not create duplicates.
                                if (HostList.Where(x => x.IPv4 == _client.hostIP).Count() == 0)
                                {
                                    // The new entry keeps the connection's IP and port, the host's
                                    // display name and uid, and the favorite flag worked out
                                    // above.
                                    Host newHost = new Host()
                                    {
                                        Name = msgJson["ifpName"].ToString(),
                                        IPv4 = _client.hostIP,
                                        Port = (ushort)_client.hostPort,
                                        Uid = receivedUid,
                                        IsFavorite = isAlreadyFavorite
                                    };
                                    Log.srvlog.Info($"[HostList] ADD host - Name: {newHost.Name}, IPv4: {newHost.IPv4}, Port: {newHost.Port}, Uid: {newHost.Uid}, IsFavorite: {newHost.IsFavorite}");
                                    HostList.Add(newHost);
                                }

                                // Records the pairing code derived earlier from the host IP.
                                Record(ParingCode);
                                // First() cannot come up empty here, because a matching entry
                                // either existed or was added just above.
                                mainWindow.HostListGrid.SelectedItem = HostList.Where(x => x.IPv4 == _client.hostIP).First();

                                // Favorites are looked up by uid rather than IP, so the entry
                                // refreshed is the one tied to this host's identity.
                                Host connectedHost = HostList.FirstOrDefault(x => x.Uid == receivedUid);
                                if (connectedHost != null && connectedHost.IsFavorite == true)
                                {
                                    Log.srvlog.Info("connect host is favorite");
                                    RefreshFavoriteDevice(connectedHost.Name, connectedHost.IPv4, connectedHost.Uid);
                                }

                                // Each optional flag has its own default when the key is missing:
                                // landscape defaults to true and Byom support to false.
                                IsLandscape = msgJson.ContainsKey("isLandscape") ? (bool)msgJson["isLandscape"] : true;
                                IsSupportByom = msgJson.ContainsKey("isSupportByom") ? (bool)msgJson["isSupportByom"] : false;

                                // Closes the wait-for-connection dialog if one is open, then shows
                                // the service grid in the main window.
                                _waitConnectDialog?.Close();
                                mainWindow.SetGridServiceVisible();

                                if (msgJson.ContainsKey("isHighResolution"))
                                {
                                    _isHighResolution = (bool)msgJson["isHighResolution"];
                                }
                                // Reset first so a host that leaves out synchronizationMode never
                                // inherits TCP mode from an earlier session; only the exact value
                                // "tcp" turns it on.
                                Config.TcpMirrorDownEnabled = false;
                                if (msgJson.ContainsKey("synchronizationMode"))
                                {
                                    Config.TcpMirrorDownEnabled = msgJson["synchronizationMode"].ToString() == "tcp";
                                }

                                double strokeWidth = 0;
                                // A missing or non-numeric strokeWidth falls back to 20 for both
                                // annotation width and height; a valid value such as 12.5 sets
                                // both to 12.5.
                                if (msgJson.ContainsKey("strokeWidth") && double.TryParse(msgJson["strokeWidth"].ToString(), out strokeWidth))
                                {
                                    Config.HostAnnotationWidth = strokeWidth;
                                    Config.HostAnnotationHeight = strokeWidth;
                                }
                                else
                                {
                                    Log.srvlog.Debug("Use default value in stroke width");
                                    Config.HostAnnotationWidth = 20;
                                    Config.HostAnnotationHeight = 20;
                                }

                                // Starts the Byom manager again for the new session if Byom was
                                // already active.
                                if (ByomItem.IsActive)
                                {
                                    StartByomManager();
                                }

                                // Encryption is on only for compatCode exactly 1; a missing key
                                // reads as 0, and any other value, such as 2, leaves it off.
                                int compatCode = JsonHelper.GetJsonInt(msgJson, "compatCode", 0);
                                IsSupportEncryption = compatCode == 1;
                                // Hosts that do not report isSupportShareMedia are assumed to
                                // support media sharing.
                                IsSupportShareMedia = JsonHelper.GetJsonBool(msgJson, "isSupportShareMedia", true);
                            }));
                        }
                    }
                    else if (msgJson.ContainsKey("ifpName"))
                    {
                        // Rename-only form: updates the name of entries for the connected host,
                        // writing only when the name has changed.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            foreach (Host host in HostList)
                            {
                                if (host.IPv4 == _client.hostIP && host.Name != msgJson["ifpName"].ToString())
                                {
                                    host.Name = msgJson["ifpName"].ToString();
                                }
                            }
                        }));
                    }
                    else
                    {
                        // hostInfo with neither matchCode nor ifpName ends the session.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            Disconnect();
                        }));
                    }
                    return;
                // Host resolution change: both dimensions must be present and parse as integers,
                // otherwise the message is ignored.
                case "host":
                    if (msgJson.ContainsKey("cmd") && msgJson["cmd"].ToString() == "resolution")
                    {
                        if (msgJson.ContainsKey("screenWidth") && msgJson.ContainsKey("screenHeight")
                            && int.TryParse(msgJson["screenWidth"].ToString(), out int hostWidth)
                            && int.TryParse(msgJson["screenHeight"].ToString(), out int hostHeight))
                        {
                            // Stores the new host size that touch and render code read.
                            _hostWidth = hostWidth;
                            _hostHeight = hostHeight;
                            // The last frame size is zeroed together with the host size change.
                            _lastFrameWidth = 0;
                            _lastFrameHeight = 0;
                            // The render window is told about the new size only if it exists and
                            // is still open.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (_renderWindow != null && _renderWindow.IsClosed == false)
                                {
                                    _renderWindow.SetHostInfo(_client, _hostWidth, _hostHeight);
                                }
                            }));
                        }
                    }

                    return;

                // The host is ready: the WebRTC service starts with an empty SDP string, unlike
                // "offer", which passes the host's SDP.
                case "ready":
                    // The returned task is not awaited, so the receive path goes on at once.
                    StartWebRTCServiceAsync("");
                    return;

                case "offer":
                    StartWebRTCServiceAsync(msgJson["sdp"].ToString());
                    return;

                // An answer is applied only to a live, connected session; any other answer is
                // logged and dropped.
                case "answer":
                    if (_webRTCService == null || _webRTCService.GetSession() == null || !_webRTCService.GetSession().IsConnect || _webRTCService.GetSession().WebRtc == null)
                    {
                        Log.srvlog.Warn("[OnClientReceive] Ignored TypeAnswer because _webRTCService or session is not active/connected.");
                        return;
                    }
                    // Passes the host's answer SDP to the WebRTC session to finish the
                    // offer/answer exchange.
                    _webRTCService.GetSession().WebRtc.OnOfferReply("answer", msgJson["sdp"].ToString());
                    return;

                // ICE candidates also need a live, connected session; candidates that arrive
                // before the session is up are dropped, not queued.
                case "candidate":
                    if (_webRTCService == null || _webRTCService.GetSession() == null || !_webRTCService.GetSession().IsConnect || _webRTCService.GetSession().WebRtc == null)
                    {
                        Log.srvlog.Warn("[OnClientReceive] Ignored TypeCandidate because _webRTCService or session is not active/connected.");
                        return;
                    }
                    // "label" holds the media-line index, "id" the media stream id and "candidate"
                    // the candidate line.
                    int sdpMlineindex = (int)msgJson["label"];
                    string sdpMid = msgJson["id"].ToString();
                    string sdp = msgJson["candidate"].ToString();
                    _webRTCService.GetSession().WebRtc.AddIceCandidate(sdpMid, sdpMlineindex, sdp);
                    return;

                // Host-side touch on the shared screen, handled only in WinAndroid mode with the
                // D3D11 service present and the client canvas open.
                case "hostTouch":
                    if (_d3d11Service == null || CurrentMode != ServiceMode.WinAndroid || ClientCanvas == null || ClientCanvas.IsClosed)
                    {
                        return;
                    }

                    {
                        // origin values are host coordinates shifted into screen space, and x and
                        // y are the final coordinates after the optional rotation.
                        int x = 0;
                        int y = 0;
                        int screenWidth = 0;
                        int screenHeight = 0;
                        int originX = 0;
                        int originY = 0;
                        (int, int) leftTop = (0, 0);
                        int gapWidth = 0;
                        int gapHeight = 0;

                        // Three coordinate sources: a live window rectangle, a fixed capture area,
                        // or the primary display's top-left offset.
                        if (IsSpecifiedWindow)
                        {

                            // Window capture: a minimized window is restored, brought to the
                            // front, and its current rectangle replaces CaptureItem.Area.
                            if (CaptureItem.IsWindow)
                            {
                                // Passing 1 to ShowWindowAsync shows and activates the window
                                // (SW_SHOWNORMAL), so a minimized target is restored before input
                                // is injected.
                                if (Util.IsIconic(CaptureItem.Handle))
                                {
                                    Util.ShowWindowAsync(CaptureItem.Handle, 1);
                                }

                                Util.SetForegroundWindow(CaptureItem.Handle);
                                if (Util.GetWindowRect(CaptureItem.Handle, out Util.Rect rect))
                                {
                                    // The window size comes from its rectangle; for example, Left
                                    // 100 and Right 1380 give a width of 1280.
                                    screenWidth = rect.Right - rect.Left;
                                    screenHeight = rect.Bottom - rect.Top;
                                    // The window is centred in a frame of TargetWidth by
                                    // TargetHeight, so the gap is the empty band beside it: target
                                    // 1920 and width 1280 give a gapWidth of 960 - 640 = 320.
                                    gapWidth = CaptureItem.TargetWidth / 2 - screenWidth / 2;
                                    gapHeight = CaptureItem.TargetHeight / 2 - screenHeight / 2;
                                    // Host x is shifted by the window's left edge and the centring
                                    // gap: host x 500, Left 100 and gap 320 give a screen x of
                                    // 280.
                                    originX = (int)msgJson["x"] + rect.Left - gapWidth;
                                    originY = (int)msgJson["y"] + rect.Top - gapHeight;
                                    leftTop = (rect.Left, rect.Top);
                                    CaptureItem.Area = new Util.Rect(rect.Left, rect.Top, rect.Right, rect.Bottom);
                                }
                            }
                            else
                            {
                                // Area capture uses the stored rectangle and adds its top-left
                                // corner, with no centring gap.
                                screenWidth = CaptureItem.Area.Right - CaptureItem.Area.Left;
                                screenHeight = CaptureItem.Area.Bottom - CaptureItem.Area.Top;
                                originX = (int)msgJson["x"] + CaptureItem.Area.Left;
                                originY = (int)msgJson["y"] + CaptureItem.Area.Top;
                                leftTop = (CaptureItem.Area.Left, CaptureItem.Area.Top);
                            }
                        }
                        else
                        {
                            // Whole-display capture uses the primary display's size and its
                            // top-left offset within the virtual desktop.
                            screenWidth = _d3d11Service.GetPrimarySize().Item1;
                            screenHeight = _d3d11Service.GetPrimarySize().Item2;
                            leftTop = _d3d11Service.GetLeftTop();
                            originX = (int)msgJson["x"] + leftTop.Item1;
                            originY = (int)msgJson["y"] + leftTop.Item2;
                        }

                        #region touch handle
                        // All hit-testing and injection run on the dispatcher, because they read
                        // WPF layout and visibility.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Window parentWindow = Application.Current.MainWindow;
                            // Checked again inside the queued action, because the canvas may have
                            // closed or hidden since the message was received.
                            if (ClientCanvas == null || ClientCanvas.IsClosed || !ClientCanvas.IsLoaded || !ClientCanvas.IsVisible)
                            {
                                Log.srvlog.Error($"ClientCanvas is not ready. ClientCanvas.IsClosed: {ClientCanvas?.IsClosed} ClientCanvas.IsLoaded: {ClientCanvas?.IsLoaded} ClientCanvas.IsVisible: {ClientCanvas?.IsVisible}");
                                return;
                            }

                            // Needed to get the DPI transform; without it the toolbar bounds
                            // cannot be turned into device pixels.
                            PresentationSource presentationSource = PresentationSource.FromVisual(parentWindow);
                            if (presentationSource == null)
                            {
                                Log.srvlog.Error("PresentationSource.FromVisual(MainWindow) is null");
                                return;
                            }
                            Point borderToolbarPoint = new Point();
                            bool isTouchInBorderToolbar = false;
                            try
                            {
                                // M11 and M22 are the horizontal and vertical DPI scales; at 150
                                // percent a 200-unit-wide toolbar covers 300 screen pixels.
                                Matrix screenScale = presentationSource.CompositionTarget.TransformToDevice;
                                // PointToScreen gives the toolbar's top-left corner in device
                                // pixels, the same space as originX and originY.
                                borderToolbarPoint = ClientCanvas.BorderToolbar.PointToScreen(new Point(0, 0));
                                // The touch counts as on the toolbar when it lies inside the
                                // scaled toolbar rectangle, edges included.
                                isTouchInBorderToolbar = originX >= borderToolbarPoint.X && originY >= borderToolbarPoint.Y
                                    && originX <= borderToolbarPoint.X + ClientCanvas.BorderToolbar.Width * screenScale.M11
                                    && originY <= borderToolbarPoint.Y + ClientCanvas.BorderToolbar.Height * screenScale.M22;
                            }
                            catch (Exception ex)
                            {
                                Log.srvlog.Error("Excption: " + ex.Message);
                                return;
                            }
                            

                            // Goes to the canvas parser when the ink canvas is visible, when the
                            // touch is on the toolbar, or while a stroke that started there is
                            // still down.
                            if ((ClientCanvas.ClientInkCanvas.Visibility == Visibility.Visible || isTouchInBorderToolbar || _isMouseDown))
                            {

                                // The message's own x and y are shifted by the capture origin in
                                // place, so the touch parser receives screen coordinates without
                                // the centring gap.
                                msgJson["x"] = (int)msgJson["x"] + leftTop.Item1;
                                msgJson["y"] = (int)msgJson["y"] + leftTop.Item2;

                                // The parser gets the whole message, so it sees the action and any
                                // other fields as well as the shifted coordinates.
                                _touchParser.Parse(msgJson);
                                // Stroke tracking: "down" starts and "up" ends the stretch in
                                // which touches keep going to the canvas.
                                if (msgJson["action"].ToString() == "down")
                                {
                                    _isMouseDown = true;
                                }
                                else if (msgJson["action"].ToString() == "up")
                                {
                                    _isMouseDown = false;
                                }
                            }
                            else
                            {
                                // Rotation mapping applies only to windows hosts; for other build
                                // models the shifted coordinates are used as they are.
                                if (_buildModel == "windows")
                                {
                                    // On a 1920 by 1080 screen, point (100, 200) maps to (100,
                                    // 200) at 0 degrees and to (1080 - 200, 100) = (880, 100) at
                                    // 90 degrees.
                                    switch (_d3d11Service.GetRotation())
                                    {
                                        case 0:
                                            x = originX;
                                            y = originY;
                                            break;
                                        case 90:
                                            x = screenHeight - originY;
                                            y = originX;
                                            break;
                                        // At 180 degrees (100, 200) maps to (1820, 880), and at
                                        // 270 degrees to (200, 1820).
                                        case 180:
                                            x = screenWidth - originX;
                                            y = screenHeight - originY;
                                            break;
                                        case 270:
                                            x = originY;
                                            y = screenWidth - originX;
                                            break;
                                        // Any other rotation value leaves x and y at 0.
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    x = originX;
                                    y = originY;
                                }

                                // For window capture a touch is injected only when the host point
                                // lies strictly inside the window's band within the centred frame.
                                if (CaptureItem.IsWindow)
                                {
                                    // Using the gap example above (gap 320, width 1280), host x
                                    // 500 is injected, while host x 300 falls in the empty band
                                    // and is dropped.
                                    if ((int)msgJson["x"] > gapWidth && (int)msgJson["x"] < gapWidth + screenWidth && (int)msgJson["y"] > gapHeight && (int)msgJson["y"] < gapHeight + screenHeight)
                                    {
                                        InjectTouchInputHelper.Touch(x, y, msgJson);
                                    }
                                }
                                else
                                {
                                    // Area and display capture inject every touch without a bounds
                                    // check.
                                    InjectTouchInputHelper.Touch(x, y, msgJson);
                                }
                            }
                        }));
                        #endregion
                    }
                    return;

                // Two-finger pinch: exactly two coordinates are needed, and both are mapped with
                // the same primary-display rules as single touch.
                case "hostMultiTouch":
                    var coordinates = msgJson["coordinates"];
                    if (coordinates.Count != 2 || _d3d11Service == null)
                    {
                        return;
                    }

                    int x1 = 0, y1 = 0, x2 = 0, y2 = 0;
                    // Pinch always uses the primary display size and offset, even when a single
                    // window or area is being captured.
                    int screenWidth2 = _d3d11Service.GetPrimarySize().Item1;
                    int screenHeight2 = _d3d11Service.GetPrimarySize().Item2;
                    var pinchLeftTop = _d3d11Service.GetLeftTop();
                    int originX1 = (int)coordinates[0]["x"] + pinchLeftTop.Item1;
                    int originY1 = (int)coordinates[0]["y"] + pinchLeftTop.Item2;
                    int originX2 = (int)coordinates[1]["x"] + pinchLeftTop.Item1;
                    int originY2 = (int)coordinates[1]["y"] + pinchLeftTop.Item2;

                    // The same per-rotation formulas as single touch are applied to each finger in
                    // turn.
                    if (_buildModel == "windows")
                    {
                        switch (_d3d11Service.GetRotation())
                        {
                            case 0:
                                x1 = originX1;
                                y1 = originY1;
                                x2 = originX2;
                                y2 = originY2;
                                break;
                            case 90:
                                x1 = screenHeight2 - originY1;
                                y1 = originX1;
                                x2 = screenHeight2 - originY2;
                                y2 = originX2;
                                break;
                            case 180:
                                x1 = screenWidth2 - originX1;
                                y1 = screenHeight2 - originY1;
                                x2 = screenWidth2 - originX2;
                                y2 = screenHeight2 - originY2;
                                break;
                            case 270:
                                x1 = originY1;
                                y1 = screenWidth2 - originX1;
                                x2 = originY2;
                                y2 = screenWidth2 - originX2;
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        x1 = originX1;
                        y1 = originY1;
                        x2 = originX2;
                        y2 = originY2;
                    }


                    // Injection is queued on the dispatcher after the coordinates have been mapped
                    // on the receive path.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        InjectTouchInputHelper.Pinch(x1, y1, x2, y2, msgJson);
                    }));
                    return;

                // Invoke waits for the key to be handled before the next message is read, so
                // keystrokes keep their order.
                case "keyboard":
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _keyParser.ParseKeyCode(msgJson);
                    }));

                    return;

                // Screenshot result from the host, loaded on the dispatcher.
                case "callback":
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        LoadScreenshot(msgJson);
                    }));
                    return;

                // Sets the media playlist index on the dispatcher; int.Parse throws there if
                // "index" is not numeric.
                case "playMedia":
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _mediaShareWindow.Service.Index = int.Parse(msgJson["index"].ToString());
                    }));
                    break;
                case "mediaPlaybackTime":
                    // Playback time is written straight from the receive path, not through the
                    // dispatcher.
                    _mediaShareWindow.Service.VideoCurrentTime = int.Parse(msgJson["timeMs"].ToString());
                    break;
                case "mediaPlaybackStatus":
                    // Every status message also carries the current time, which is stored before
                    // the status itself is handled.
                    _mediaShareWindow.Service.VideoCurrentTime = int.Parse(msgJson["timeMs"].ToString());
                    string status = msgJson["status"].ToString();
                    // "play" marks the video as playing and updates its length when "duration"
                    // parses; "pause" and "complete" mark it stopped.
                    switch (status)
                    {
                        case "play":
                            _mediaShareWindow.Service.IsVideoPlaying = true;
                            int videoDuration = 0;
                            // An unparsable duration keeps the previous VideoDuration.
                            if (int.TryParse(msgJson["duration"].ToString(), out videoDuration))
                            {
                                _mediaShareWindow.Service.VideoDuration = videoDuration;
                            }
                            break;
                        case "pause":
                        case "complete":
                            _mediaShareWindow.Service.IsVideoPlaying = false;
                            break;
                        default:
                            break;
                    }
                    break;
                // On a host playback error: send stop-media, show an error dialog, then reset the
                // home page after the user closes it.
                case "mediaPlaybackError":
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        string jsonStr = new JsonFactory().GetStopMediaJson();
                        _client.Send(jsonStr, SocketClientService.InfoType.Command);
                        DialogManager.Register(new Dialog(Resources.Dialog_MediaError_Title, Resources.Dialog_MediaError_Description, "OK", false));
                        DialogManager.Dialog.ShowDialog();
                        // ResetHomePage runs only after the modal dialog closes, because
                        // ShowDialog blocks this action.
                        ResetHomePage();
                    }));
                    break;
                // The host switches file sharing on with a list of files, or off.
                case "shareMedia":
                    string controlMediaCmd = msgJson["cmd"].ToString();
                    switch (controlMediaCmd)
                    {
                        case "enable":
                            // The clear is queued before the adds below; with BeginInvoke at the
                            // same priority they run in queue order, so the list is emptied before
                            // it is refilled.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                FileSharingList.Clear();
                            }));
                            // An enable message without data leaves an empty list.
                            if (msgJson.ContainsKey("data") == false)
                            {
                                return;
                            }
                            // Each entry becomes a FileSharingInfo, and missing fields become
                            // empty strings.
                            var jsonFileSharingList = msgJson["data"]["list"];
                            for (int i = 0; i < jsonFileSharingList.Count; i++)
                            {
                                string filePath = jsonFileSharingList[i].ContainsKey("url") ? jsonFileSharingList[i]["url"].ToString() : string.Empty;
                                string thumbnailPath = jsonFileSharingList[i].ContainsKey("thumbnail") ? jsonFileSharingList[i]["thumbnail"].ToString() : string.Empty;
                                // With encryption on, the url and thumbnail fields arrive
                                // encrypted and are decrypted before use.
                                if (IsSupportEncryption)
                                {
                                    filePath = AesGcmHelper.AESDecrypt(filePath);
                                    thumbnailPath = AesGcmHelper.AESDecrypt(thumbnailPath);
                                }
                                string fileName = jsonFileSharingList[i].ContainsKey("fileName") ? jsonFileSharingList[i]["fileName"].ToString() : string.Empty;
                                string fileSize = jsonFileSharingList[i].ContainsKey("fileSize") ? jsonFileSharingList[i]["fileSize"].ToString() : string.Empty;
                                string clientName = jsonFileSharingList[i].ContainsKey("clientName") ? jsonFileSharingList[i]["clientName"].ToString() : string.Empty;
                                string fileType = jsonFileSharingList[i].ContainsKey("fileType") ? jsonFileSharingList[i]["fileType"].ToString() : string.Empty;
                                FileSharingInfo fileSharing = new FileSharingInfo()
                                {
                                    ClientName = clientName,
                                    IsSelected = false,
                                    Url = filePath,
                                    FileName = fileName,
                                    FileSize = fileSize,
                                    FileType = fileType,
                                    ThumbnailUrl = thumbnailPath
                                };
                                // Only images and videos get a thumbnail download; other file
                                // types keep whatever ThumbnailImage they start with.
                                if (fileType == "image" || fileType == "video")
                                {
                                    // Runs on a pool thread, so a slow thumbnail server does not
                                    // hold up the receive path.
                                    Task.Run(async () =>
                                    {
                                        // A placeholder image or video icon is set first and stays
                                        // if the download throws, because the exception stays in
                                        // the task.
                                        fileSharing.ThumbnailImage = fileType == "image" ? (ImageSource)Application.Current.Resources["DefaultImage"] : (ImageSource)Application.Current.Resources["DefaultVideo"];
                                        using HttpClient httpClient = new HttpClient();
                                        using (MemoryStream memoryStream = new MemoryStream(await httpClient.GetByteArrayAsync(thumbnailPath)))
                                        {
                                            BitmapImage bitmap = new BitmapImage();
                                            bitmap.BeginInit();
                                            // OnLoad decodes the whole image during EndInit, so
                                            // the stream can be disposed when the using block
                                            // ends.
                                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                            // Decodes at 52 pixels wide with the height scaled to
                                            // match, keeping memory small for list thumbnails.
                                            bitmap.DecodePixelWidth = 52;
                                            bitmap.StreamSource = memoryStream;
                                            bitmap.EndInit();
                                            // Freezing makes the bitmap, built on a pool thread,
                                            // usable from the UI thread.
                                            bitmap.Freeze();
                                            // IsVideoLoaded is set only for videos, and only after
                                            // their thumbnail has loaded.
                                            fileSharing.ThumbnailImage = bitmap;
                                            if (fileType == "video")
                                            {
                                                fileSharing.IsVideoLoaded = true;
                                            }
                                        }
                                    });
                                }

                                // Entries are added on the dispatcher, in list order, after the
                                // earlier clear.
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    FileSharingList.Add(fileSharing);
                                }));
                            }
                            break;
                        // Sharing turned off: the list is cleared, the select-all toggle refreshed
                        // and downloads disabled.
                        case "disable":
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                                FileSharingList.Clear();
                                mainWindow.UpdateSelectAllToggleState();
                                CanDownload = false;
                                // Running downloads are cancelled and the user is told why, but
                                // only when a download is in progress.
                                if (mainWindow != null && IsDownloading)
                                {
                                    mainWindow.CancelAllDownloadsFromService();
                                    DialogManager.Register(new Dialog(Resources.FileShare_Dialog_DownloadError_Title, Resources.FileShare_Dialog_DownloadError_Description, "OK", false));
                                    DialogManager.Dialog.ShowDialog();
                                }
                            }));
                            break;
                    }
                    break;
                // Clears the local annotation canvas if it exists.
                case "clearAnnotation":
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ClientCanvas?.Clear();
                    }));
                    return;
                // The host reports existing annotation; the user may confirm a clear, which is
                // then sent back to the host.
                case "annotation":
                    if ((bool)msgJson["exist"] == true)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Dialog annotationExistClearDialog = new Dialog(Resources.Dialog_ClearAnnotation_Title, Resources.Dialog_ClearAnnotation_Description, Resources.Dialog_OK, Resources.Dialog_Cancel, false);
                            DialogManager.Register(annotationExistClearDialog);
                            annotationExistClearDialog.ShowDialog();
                            // Nothing is sent if the dialog is cancelled.
                            if (annotationExistClearDialog.DialogResult == true)
                            {
                                string clearAnnotationJson = new JsonFactory().GetClearAnnotationJson();
                                _client.Send(clearAnnotationJson, SocketClientService.InfoType.Command);
                            }
                        }));
                    }
                    return;
                // Host control commands: transfer of control rights, host setting refresh, client
                // list refresh, and connection events.
                case "hostController":
                    string cmd = msgJson["cmd"].ToString();
                    switch (cmd)
                    {
                        case "transfer":
                            {
                                // Action values: "request", "feedback", "approve", "deny",
                                // "cancel", "abandon" and "forbid".
                                string action = msgJson["action"].ToString();
                                switch (action)
                                {
                                    // Another user asks for control: approving releases our
                                    // control first and then sends approve; refusing sends deny.
                                    case "request":
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            ApproveControlDialog approveDialog = new ApproveControlDialog(msgJson["name"].ToString());
                                            DialogManager.Register(approveDialog);
                                            approveDialog.ShowDialog();
                                            // IsApprove is compared with true and with false
                                            // separately, so a third result sends no reply at all.
                                            if (approveDialog.IsApprove == true)
                                            {
                                                ControlRelease();
                                                string approveJson = new JsonFactory().GetControlApproveJson();
                                                _client.Send(approveJson, SocketClientService.InfoType.Command);
                                            }
                                            else if (approveDialog.IsApprove == false)
                                            {
                                                string denyJson = new JsonFactory().GetControlDenyJson();
                                                _client.Send(denyJson, SocketClientService.InfoType.Command);
                                            }
                                        }));
                                        break;
                                    // Our request is waiting on the current controller: a wait
                                    // dialog shows their name, and closing it with a true result
                                    // cancels the request.
                                    case "feedback":
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            string controllerName = msgJson["controllerName"].ToString();
                                            WaitDialog waitDialog = new WaitDialog(WaitDialog.Type.Control, controllerName);
                                            DialogManager.Register(waitDialog, DialogManager.Type.WaitControl);
                                            waitDialog.ShowDialog();
                                            if (waitDialog.DialogResult == true)
                                            {
                                                _controlRequest = false;
                                                string cancelJson = new JsonFactory().GetControlCancelJson();
                                                _client.Send(cancelJson, SocketClientService.InfoType.Command);
                                            }
                                        }));
                                        break;
                                    // Control granted: sets IsController, copies the control
                                    // settings and rebuilds the control device lists.
                                    case "approve":
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            // A true _controlRequest means we asked, so it is just
                                            // cleared; otherwise control arrived unasked and a
                                            // toast says so.
                                            if (_controlRequest == false)
                                            {
                                                new Toast(Resources.Toast_Host_Become).Show();
                                            }
                                            else
                                            {
                                                _controlRequest = false;
                                            }
                                            // If the request panel was showing, its dialog is
                                            // closed and the main control panel is shown instead.
                                            IsController = true;
                                            Log.srvlog.Info("[IsController]: " + IsController.ToString());
                                            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                                            if (mainWindow.GridControlRequest.Visibility == Visibility.Visible)
                                            {
                                                DialogManager.Dialog.Close();
                                                mainWindow.GridControlRequest.Visibility = Visibility.Collapsed;
                                                mainWindow.GridControlMain.Visibility = Visibility.Visible;
                                            }

                                            // mode, mirrorConfirm, connectionWindow, ams, total
                                            // and data.list are required; optional fields use the
                                            // defaults shown, such as 4 for splitCount.
                                            ControlMode = msgJson["mode"].ToString();
                                            SupportMode = msgJson.ContainsKey("supportMode") ? msgJson["supportMode"].ToString() : "floating";
                                            SplitMode = msgJson.ContainsKey("splitMode") ? msgJson["splitMode"].ToString() : "smart";
                                            SplitCount = msgJson.ContainsKey("splitCount") ? (int)msgJson["splitCount"] : 4;
                                            MirrorConfirm = (bool)msgJson["mirrorConfirm"];
                                            ConnectionWindow = (bool)msgJson["connectionWindow"];
                                            MirrorConfirmEnable = msgJson.ContainsKey("mirrorConfirmEnable") ? (bool)msgJson["mirrorConfirmEnable"] : true;
                                            ConnectionWindowEnable = msgJson.ContainsKey("connectionWindowEnable") ? (bool)msgJson["connectionWindowEnable"] : true;
                                            SynchronizationEnable = msgJson.ContainsKey("synchronizationEnable") ? (bool)msgJson["synchronizationEnable"] : true;
                                            AmsEnabled = (bool)msgJson["ams"];
                                            IsRestrictedUser = msgJson.ContainsKey("isRestrictedUser") ? (bool)msgJson["isRestrictedUser"] : false;
                                            DeviceCount = (int)msgJson["total"];
                                            IsForeground = msgJson.ContainsKey("isForeground") ? (bool)msgJson["isForeground"] : true;
                                            // The lists are cleared and then refilled from
                                            // data.list, so devices that were dropped disappear.
                                            var controlDeviceList = msgJson["data"]["list"];
                                            ClearControlDeviceList();
                                            for (int i = 0; i < controlDeviceList.Count; i++)
                                            {
                                                // Missing uid becomes empty, missing isRemoteUser
                                                // false and missing display -1; HideVisible needs
                                                // Mirror or Cast status and the high-resolution
                                                // flag.
                                                ControlDeviceInfo device = new ControlDeviceInfo
                                                {
                                                    Name = controlDeviceList[i]["name"].ToString(),
                                                    IP = controlDeviceList[i]["ip"].ToString(),
                                                    Uid = controlDeviceList[i].ContainsKey("uid") ? controlDeviceList[i]["uid"].ToString() : "",
                                                    Status = (Status)(int)controlDeviceList[i]["status"],
                                                    Annotation = (bool)controlDeviceList[i]["annotation"],
                                                    Touch = (bool)controlDeviceList[i]["touch"],
                                                    Visible = (bool)controlDeviceList[i]["visible"],
                                                    HideVisible = ((int)controlDeviceList[i]["status"] == (int)Status.Mirror || (int)controlDeviceList[i]["status"] == (int)Status.Cast) && _isHighResolution,
                                                    IsRemoteUser = controlDeviceList[i].ContainsKey("isRemoteUser") ? (bool)controlDeviceList[i]["isRemoteUser"] : false,
                                                    DisplayIndex = controlDeviceList[i].ContainsKey("display") ? (int)controlDeviceList[i]["display"] : -1
                                                };
                                                // A device is our own when its uid equals Util.Uid,
                                                // or, without a uid, when its IP equals the client
                                                // IP the host reported.
                                                if (controlDeviceList[i].ContainsKey("uid"))
                                                {
                                                    // IsHost also needs Host, Receive or Connect status;
                                                    // our own uid with Mirror status leaves it false.
                                                    device.IsHost = device.Uid == Util.Uid && (device.Status == Status.Host || device.Status == Status.Receive || device.Status == Status.Connect);
                                                    GetControlDeviceList(device.Status).Add(device);
                                                    if (device.Uid == Util.Uid)
                                                    {
                                                        // Our own entry sets the render window's touch and
                                                        // annotation permissions.
                                                        _renderWindow.IsTouchEnabled = device.Touch;
                                                        _renderWindow.IsAnnotationEnabled = device.Annotation;
                                                    }
                                                }
                                                else
                                                {
                                                    device.IsHost = device.IP == Util.IPByHost && (device.Status == Status.Host || device.Status == Status.Receive || device.Status == Status.Connect);
                                                    GetControlDeviceList(device.Status).Add(device);
                                                    if (device.IP == Util.IPByHost)
                                                    {
                                                        _renderWindow.IsTouchEnabled = device.Touch;
                                                        _renderWindow.IsAnnotationEnabled = device.Annotation;
                                                    }
                                                }
                                            }
                                            // Recomputes the first and last member flags of each
                                            // group after the lists are rebuilt.
                                            SetIsFirstOrLastMemberInGroup();
                                        }));
                                        break;
                                    case "deny":
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            // Deny while our wait-control dialog is open: clear
                                            // the pending request and explain; in any other state
                                            // the current dialog is just closed.
                                            if ((DialogManager.Type)DialogManager.Dialog.Tag == DialogManager.Type.WaitControl)
                                            {
                                                _controlRequest = false;
                                                DialogManager.Register(new Dialog(Resources.Dialog_Wait_Control_Title, Resources.Dialog_Deny_Control_Description, "OK", false));
                                                DialogManager.Dialog.ShowDialog();
                                            }
                                            else
                                            {
                                                DialogManager.Dialog.Close();

                                            }
                                        }));
                                        break;
                                    // The other side cancelled its request, so the current
                                    // approval dialog is closed.
                                    case "cancel":
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            DialogManager.Dialog.Close();
                                        }));
                                        break;
                                    // Control taken away: a toast is shown, the current dialog
                                    // closed and control released.
                                    case "abandon":
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            new Toast(Resources.Toast_Host_Disable).Show();
                                            DialogManager.Dialog.Close();
                                            ControlRelease();
                                        }));
                                        break;
                                    // The host does not allow control transfer; only a notice is
                                    // shown.
                                    case "forbid":
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            DialogManager.Register(new Dialog(Resources.Dialog_Forbid_Control_Title, Resources.Dialog_Forbid_Control_Description, "OK", false));
                                            DialogManager.Dialog.ShowDialog();
                                        }));
                                        break;
                                }
                            }
                            break;
                        // Host settings changed; the properties are set on the receive path and
                        // the dialog handling is queued on the dispatcher.
                        case "hostRefresh":
                            MirrorConfirm = (bool)msgJson["mirrorConfirm"];
                            ConnectionWindow = (bool)msgJson["connectionWindow"];
                            AmsEnabled = (bool)msgJson["ams"];
                            IsRestrictedUser = msgJson.ContainsKey("isRestrictedUser") ? (bool)msgJson["isRestrictedUser"] : false;
                            ControlMode = msgJson["mode"].ToString();
                            SplitMode = msgJson.ContainsKey("splitMode") ? msgJson["splitMode"].ToString() : "smart";
                            SplitCount = msgJson.ContainsKey("splitCount") ? (int)msgJson["splitCount"] : 4;
                            IsForeground = msgJson.ContainsKey("isForeground") ? (bool)msgJson["isForeground"] : true;
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // An open floating dialog is closed, because its settings may no
                                // longer hold.
                                if ((DialogManager.Type)DialogManager.Dialog.Tag == DialogManager.Type.Floating)
                                {
                                    DialogManager.Dialog.Close();
                                }

                                // When ams is off, or the user is restricted, an open advanced
                                // panel is closed with a dialog saying why.
                                if (AmsEnabled == false)
                                {
                                    MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                                    if (mainWindow.GridControlAdvance.Visibility == Visibility.Visible)
                                    {
                                        mainWindow.GridControlAdvance.Visibility = Visibility.Collapsed;
                                        mainWindow.GridControlMain.Visibility = Visibility.Visible;
                                        DialogManager.Register(new Dialog(Resources.Dialog_Ams_Disable_Title, Resources.Dialog_Ams_Disable_Description, "OK", false));
                                        DialogManager.Dialog.ShowDialog();
                                    }
                                }

                                // Both checks can run in turn; the second finds the advanced panel
                                // already collapsed and shows nothing.
                                if (IsRestrictedUser == true)
                                {
                                    MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                                    if (mainWindow.GridControlAdvance.Visibility == Visibility.Visible)
                                    {
                                        mainWindow.GridControlAdvance.Visibility = Visibility.Collapsed;
                                        mainWindow.GridControlMain.Visibility = Visibility.Visible;
                                        DialogManager.Register(new Dialog(Resources.Dialog_Ams_Disable_Title, Resources.Dialog_Ams_Restricted_Description, "OK", false));
                                        DialogManager.Dialog.ShowDialog();
                                    }
                                }
                            }));
                            break;
                        // Client list changes, all handled on the dispatcher.
                        case "clientRefresh":
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                string action = msgJson["action"].ToString();
                                switch (action)
                                {
                                    // Full list replacement, built the same way as at approve,
                                    // except that our own entry does not change render
                                    // permissions.
                                    case "refreshAll":
                                        var controlDeviceList = msgJson["list"];
                                        ClearControlDeviceList();
                                        for (int i = 0; i < controlDeviceList.Count; i++)
                                        {
                                            ControlDeviceInfo device = new ControlDeviceInfo
                                            {
                                                Name = controlDeviceList[i]["name"].ToString(),
                                                IP = controlDeviceList[i]["ip"].ToString(),
                                                Uid = controlDeviceList[i].ContainsKey("uid") ? controlDeviceList[i]["uid"].ToString() : "",
                                                Status = (Status)(int)controlDeviceList[i]["status"],
                                                Annotation = (bool)controlDeviceList[i]["annotation"],
                                                Touch = (bool)controlDeviceList[i]["touch"],
                                                Visible = (bool)controlDeviceList[i]["visible"],
                                                HideVisible = ((int)controlDeviceList[i]["status"] == (int)Status.Mirror || (int)controlDeviceList[i]["status"] == (int)Status.Cast) && _isHighResolution,
                                                IsRemoteUser = controlDeviceList[i].ContainsKey("isRemoteUser") ? (bool)controlDeviceList[i]["isRemoteUser"] : false,
                                                DisplayIndex = controlDeviceList[i].ContainsKey("display") ? (int)controlDeviceList[i]["display"] : -1
                                            };
                                            if (controlDeviceList[i].ContainsKey("uid"))
                                            {
                                                device.IsHost = device.Uid == Util.Uid && (device.Status == Status.Host || device.Status == Status.Receive || device.Status == Status.Connect);
                                            }
                                            else
                                            {
                                                device.IsHost = device.IP == Util.IPByHost && (device.Status == Status.Host || device.Status == Status.Receive || device.Status == Status.Connect);
                                            }
                                            GetControlDeviceList(device.Status).Add(device);
                                        }
                                        SetIsFirstOrLastMemberInGroup();
                                        break;
                                    // Only our own permissions changed: a toast appears for each
                                    // permission that goes from allowed to forbidden, then both
                                    // flags are set.
                                    case "refreshClient":
                                        if (!(bool)msgJson["annotation"] && _renderWindow.IsAnnotationEnabled)
                                        {
                                            new Toast(Resources.Toast_Annotation_Forbid).Show();
                                        }
                                        if (!(bool)msgJson["touch"] && _renderWindow.IsTouchEnabled)
                                        {
                                            new Toast(Resources.Toast_Touch_Forbid).Show();
                                        }
                                        _renderWindow.IsAnnotationEnabled = (bool)msgJson["annotation"];
                                        _renderWindow.IsTouchEnabled = (bool)msgJson["touch"];
                                        break;
                                }

                                // The device count is recomputed from the three lists for every
                                // clientRefresh action, including refreshClient.
                                DeviceCount = ControlMirrorList.Count() + ControlReceiveList.Count() + ControlConnectList.Count();
                            }));
                            break;
                        // Only "disconnect" is handled; a missing action exits the handler.
                        case "connection":
                            if (msgJson.ContainsKey("action") == false)
                            {
                                return;
                            }

                            if (msgJson["action"].ToString() == "disconnect")
                            {
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    Disconnect();
                                    // If the local device was not closing, the user sees a
                                    // connection error; otherwise GetHostDisconnect is set and no
                                    // dialog appears.
                                    if (DeviceClosed == false)
                                    {
                                        DialogManager.Register(new Dialog(Resources.Dialog_ConnectError_Title, Resources.Dialog_ConnectError_Description, "OK", false));
                                        DialogManager.Dialog.ShowDialog();
                                    }
                                    else
                                    {
                                        GetHostDisconnect = true;
                                    }
                                }));
                            }
                            break;
                    }

                    break;

                // Cast permission flow: "request" comes from another user needing our approval,
                // "response" is the host's answer to our own cast.
                case "castRequest":
                    string requestCmd = msgJson["cmd"].ToString();
                    switch (requestCmd)
                    {
                        case "request":
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // With encryption on, the url arrives encrypted and is decrypted
                                // before it is shown.
                                string encryptUrl = msgJson["url"].ToString();
                                string decryptUrl = IsSupportEncryption ? AesGcmHelper.AESDecrypt(encryptUrl) : encryptUrl;
                                ApproveCastDialog approveDialog = new ApproveCastDialog(msgJson["name"].ToString(), msgJson["category"].ToString(), decryptUrl);
                                // The requester's ip, name and uid, with an empty uid when
                                // missing, are echoed in the approve or deny reply.
                                string requestUid = msgJson.ContainsKey("uid") ? msgJson["uid"].ToString() : "";
                                DialogManager.Register(approveDialog);
                                approveDialog.ShowDialog();
                                if (approveDialog.IsApprove == true)
                                {
                                    string responseApproveJson = new JsonFactory().GetCastResponseApproveJson(msgJson["ip"].ToString(), msgJson["name"].ToString(), requestUid);
                                    _client.Send(responseApproveJson, SocketClientService.InfoType.Command);
                                }
                                else if (approveDialog.IsApprove == false)
                                {
                                    string responseDenyJson = new JsonFactory().GetCastResponseDenyJson(msgJson["ip"].ToString(), msgJson["name"].ToString(), requestUid);
                                    _client.Send(responseDenyJson, SocketClientService.InfoType.Command);
                                }
                            }));
                            break;
                        case "response":
                            string action = msgJson["action"].ToString();
                            switch (action)
                            {
                                // Our cast is waiting: closing the wait dialog with a true result
                                // marks the request cancelled, resets the home page and tells the
                                // host.
                                case "feedback":
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        string controllerName = msgJson["controllerName"].ToString();
                                        WaitDialog waitDialog = new WaitDialog(WaitDialog.Type.Cast, controllerName);
                                        DialogManager.Register(waitDialog, DialogManager.Type.WaitCast);
                                        waitDialog.ShowDialog();
                                        if (waitDialog.DialogResult == true)
                                        {
                                            // Set before the cancel goes out, so an approve that
                                            // crosses it is ignored.
                                            _isReqeustCancelled = true;
                                            ResetHomePage();
                                            string responseCancelJson = new JsonFactory().GetCastResponseCancelJson();
                                            _client.Send(responseCancelJson, SocketClientService.InfoType.Command);
                                        }
                                    }));
                                    break;
                                // Cast approved: the wait dialog closes and sharing starts in the
                                // way the current mode needs.
                                case "approve":
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        if (_isReqeustCancelled)
                                        {
                                            return;
                                        }
                                        DialogManager.Dialog.Close();
                                        // Screen, camera, window and file modes start a call;
                                        // media modes send the media share message starting at
                                        // index 0; other modes do nothing.
                                        switch (CurrentMode)
                                        {
                                            case ServiceMode.Mirror:
                                            case ServiceMode.Camera:
                                            case ServiceMode.Desktop:
                                            case ServiceMode.Window:
                                            case ServiceMode.FileSharing:
                                                SendStartCall();
                                                break;
                                            case ServiceMode.Image:
                                            case ServiceMode.PPT:
                                            case ServiceMode.Video:
                                            case ServiceMode.Music:
                                                _mediaShareWindow.Service.SendMediaShareJson(0);
                                                break;
                                        }
                                    }));
                                    break;
                                // Refused: the user is told, and the home page is reset after the
                                // dialog closes.
                                case "deny":
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        DialogManager.Register(new Dialog(Resources.Dialog_Wait_Cast_Title, Resources.Dialog_Deny_Cast_Description, "OK", false));
                                        DialogManager.Dialog.ShowDialog();
                                        ResetHomePage();
                                    }));
                                    break;
                                // The request was cancelled or closed remotely, so the current
                                // dialog is closed.
                                case "cancel":
                                case "close":
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        DialogManager.Dialog.Close();
                                    }));
                                    break;
                                // Casting forbidden: "video" also stops media playback before the
                                // notice; the home page is reset for any category.
                                case "forbid":
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        string category = msgJson["category"].ToString();
                                        switch (category)
                                        {
                                            case "video":
                                                string jsonStr = new JsonFactory().GetStopMediaJson();
                                                _client.Send(jsonStr, SocketClientService.InfoType.Command);
                                                DialogManager.Register(new Dialog(Resources.Dialog_Forbid_Cast_Title, Resources.Dialog_Forbid_Cast_Video_Description, "OK", false));
                                                DialogManager.Dialog.ShowDialog();
                                                break;
                                            case "all":
                                                DialogManager.Register(new Dialog(Resources.Dialog_Forbid_Cast_Title, Resources.Dialog_Forbid_Cast_All_Description, "OK", false));
                                                DialogManager.Dialog.ShowDialog();
                                                break;
                                        }
                                        ResetHomePage();
                                    }));
                                    break;
                            }
                            break;
                    }
                    break;
                // Cast parameters: the resolution ratio is always updated, and fps decides whether
                // frames are pushed.
                case "cast":
                    // double.Parse throws if resolution is missing or not numeric.
                    _castRatio = double.Parse(msgJson["resolution"].ToString());
                    // fps above 0 enables pushing and applies the rate to the active capturer, 0
                    // pauses pushing, and a negative value leaves the state unchanged.
                    if ((int)msgJson["fps"] > 0)
                    {
                        _canPushFrame = true;
                        _castFps = (int)msgJson["fps"];
                        if (CurrentMode == ServiceMode.WinAndroid)
                        {
                            _captureApplication?.SetInterval(_castFps);
                        }
                        if (CurrentMode == ServiceMode.Camera && _openCvCapturer != null)
                        {
                            _openCvCapturer.Fps = _castFps;
                        }
                    }
                    else if ((int)msgJson["fps"] == 0)
                    {
                        _canPushFrame = false;
                    }
                    // Bitrate limits are optional, and each one keeps its previous value when
                    // absent.
                    if (msgJson.ContainsKey("maximumBitrate"))
                    {
                        _castMaxBitrate = (int)msgJson["maximumBitrate"];
                    }
                    if (msgJson.ContainsKey("minimumBitrate"))
                    {
                        _castMinBitrate = (int)msgJson["minimumBitrate"];
                    }
                    // In camera mode the capturer is set up again unless capture is being skipped.
                    if (CurrentMode == ServiceMode.Camera && _captureSkip == false)
                    {
                        SetVideoCapturer();
                    }

                    // Records that the host requested the cast while in WinAndroid mode.
                    if (CurrentMode == ServiceMode.WinAndroid)
                    {
                        _hostTypeCast = true;
                    }
                    break;
                // Only the "settings" command is handled; it stores which display index the host
                // wants us to use.
                case "client":
                    if (msgJson.ContainsKey("cmd") && msgJson["cmd"].ToString() == "settings")
                    {
                        Util.ClientDisplayIndex = (int)msgJson["display"];
                    }
                    break;
                // Audio control: "enable" sets _hostAudioEnable to false and "disable" sets it to
                // true.
                case "audio":
                    if (msgJson.ContainsKey("action"))
                    {
                        string audioAction = msgJson["action"].ToString();
                        if (audioAction == "enable")
                        {
                            _hostAudioEnable = false;
                        }
                        else if (audioAction == "disable")
                        {
                            _hostAudioEnable = true;
                        }
                        // SetAudioEnable runs whenever an action key is present, even for an
                        // unknown value that left the flag unchanged.
                        SetAudioEnable();
                    }
                    break;
                // The host's do-not-disturb state is stored, then any affected open dialog is
                // replaced.
                case "doNotDisturb":
                    DoNotDisturb = (bool)msgJson["action"];
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Acts on the current dialog's Tag, so an open control wait, cast wait or
                        // password prompt each gets its own message.
                        switch ((DialogManager.Type)DialogManager.Dialog.Tag)
                        {
                            case DialogManager.Type.WaitControl:
                                _controlRequest = false;
                                DialogManager.Register(new Dialog(Resources.Dialog_Wait_Control_Title, Resources.Dialog_DoNotDisturb_Control_Description, "OK", false));
                                DialogManager.Dialog.ShowDialog();
                                break;
                            case DialogManager.Type.WaitCast:
                                DialogManager.Register(new Dialog(Resources.Dialog_Forbid_Cast_Title, Resources.Dialog_DoNotDisturb_Cast_Description, "OK", false));
                                DialogManager.Dialog.ShowDialog();
                                break;
                            // A pending password prompt ends the connection, since the host will
                            // not accept new connections.
                            case DialogManager.Type.Password:
                                Disconnect();
                                DialogManager.Register(new Dialog(Resources.Dialog_DoNotDisturb_Connection_Title, Resources.Dialog_DoNotDisturb_Connection_Description, "OK", false));
                                DialogManager.Dialog.ShowDialog();
                                break;
                        }
                    }));
                    break;

                // Sync updates: "status" sets whether sync is on and "permission" whether it is
                // allowed; a missing cmd exits.
                case "synchronize":
                    if (!msgJson.ContainsKey("cmd"))
                    {
                        return;
                    }

                    string syncCmd = msgJson["cmd"].ToString();
                    if (syncCmd == "status")
                    {
                        SynchronizeEnabled = (bool)msgJson["action"];
                    }
                    else if (syncCmd == "permission")
                    {
                        SynchronizePermission = (bool)msgJson["action"];
                    }

                    // CloseSynchronize is called for every synchronize message that has a cmd,
                    // even one that is neither status nor permission.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CloseSynchronize();
                    }));

                    break;

                // Connection refusal codes: 0 do-not-disturb, 1 authorization required, 2 group
                // restriction; other values do nothing.
                case "connection":
                    if (msgJson.ContainsKey("action") == false)
                    {
                        return;
                    }

                    // Set on the receive path before queuing, so a password dialog already queued
                    // sees it and does not open.
                    if ((int)msgJson["action"] == 0 && IsReconnectSameHost == false)
                    {
                        _isDndConnectionRejected = true;
                    }

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        switch ((int)msgJson["action"])
                        {
                            case 0:
                                // On a same-host reconnect, do-not-disturb does not block: client
                                // info is sent and DoNotDisturb is marked instead.
                                if (IsReconnectSameHost)
                                {
                                    SetClientInfo(_client);
                                    DoNotDisturb = true;
                                    break;
                                }
                                _isShowPasswordDialog = false;
                                Disconnect();
                                DialogManager.Register(new Dialog(Resources.Dialog_DoNotDisturb_Connection_Title, Resources.Dialog_DoNotDisturb_Connection_Description, "OK", false));
                                DialogManager.Dialog.ShowDialog();
                                break;
                            // Codes 1 and 2 always disconnect, showing the authorization or group
                            // refusal text.
                            case 1:
                                Disconnect();
                                DialogManager.Register(new Dialog(Resources.Dialog_DoNotDisturb_Connection_Title, Resources.Dialog_Connection_Forbid_Auth_Description, "OK", false));
                                DialogManager.Dialog.ShowDialog();
                                break;
                            case 2:
                                Disconnect();
                                DialogManager.Register(new Dialog(Resources.Dialog_DoNotDisturb_Connection_Title, Resources.Dialog_Connection_Forbid_Group_Description, "OK", false));
                                DialogManager.Dialog.ShowDialog();
                                break;
                        }
                    }));

                    break;
                // Host stop request: only direction "up" is handled, and only while sharing a
                // screen, window, file or WinAndroid session.
                case "stopCall":
                    if (!msgJson.ContainsKey("direction") || msgJson["direction"].ToString() != "up")
                    {
                        return;
                    }

                    ServiceMode currentMode = CurrentMode;
                    if (currentMode != ServiceMode.WinAndroid &&
                        currentMode != ServiceMode.Desktop &&
                        currentMode != ServiceMode.Window &&
                        currentMode != ServiceMode.FileSharing)
                    {
                        return;
                    }

                    // StopService is queued with false.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        StopService(false);
                    }));
                    break;
                // WebRTC close notice: the close timer is stopped and _webRtcClose is signalled
                // for whatever is waiting on it.
                case "webrtc":
                    if (!msgJson.ContainsKey("cmd") || msgJson["cmd"].ToString() != "close")
                    {
                        return;
                    }

                    if (_webrtcCloseTimer != null)
                    {
                        // Changing both times to Infinite stops the timer from firing without
                        // disposing of it.
                        _webrtcCloseTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    _webRtcClose.Set();
                    break;
                // Authorization mode turned on: the session ends with a notice; a missing or false
                // isOpen exits.
                case "authorizationMode":
                    if (!msgJson.ContainsKey("isOpen") || !(bool)msgJson["isOpen"])
                    {
                        return;
                    }

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Disconnect();
                        DialogManager.Register(new Dialog(Resources.Dialog_DoNotDisturb_Connection_Title, Resources.Dialog_Connection_Forbid_Auth_Description, "OK", false));
                        DialogManager.Dialog.ShowDialog();
                    }));

                    break;
                // Byom actions: approve, deny, error, refresh, ready and status; the action name
                // is read from "action".
                case "byom":
                    string byomCmd = msgJson["action"].ToString();
                    switch (byomCmd)
                    {
                        case "approve":
                            // The first approval opens the Byom panel; a later approval refreshes
                            // the camera and microphone sources that are on.
                            if (!ByomItem.IsActive)
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ByomItem.IsActive = true;
                                    MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                                    mainWindow.GridByom.Visibility = Visibility.Visible;
                                    mainWindow.GridService.Visibility = Visibility.Collapsed;

                                }));
                            }
                            else
                            {
                                if (ByomItem.IsCameraOn == true)
                                {
                                    RefreshByomManager(ByomManager.ByomSourceType.Camera);
                                }

                                // The return skips the microphone refresh when audio is off; the
                                // camera refresh above has already run.
                                if (ByomItem.IsAudioOn == false)
                                {
                                    return;
                                }
                                RefreshByomManager(ByomManager.ByomSourceType.Microphone);
                            }
                            break;
                        case "deny":
                            // Missing userName becomes empty before it is shown in the deny
                            // dialog.
                            string byomUserName = msgJson.ContainsKey("userName") ? msgJson["userName"].ToString() : "";
                            Log.srvlog.Debug("Byom ActionDeny userName: " + byomUserName);
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                ByomItem.IsActive = false;
                                DenyDialog dialog = new DenyDialog(byomUserName);
                                DialogManager.Register(dialog);
                                dialog.ShowDialog();
                            }));
                            break;
                        // A device error turns that source off; if the other source is off and the
                        // item is not visible, Byom stops altogether.
                        case "error":
                            string mediaType = msgJson["mediaType"].ToString();
                            switch (mediaType)
                            {
                                case "audio":
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        ByomItem.IsAudioOn = false;
                                        DisableByomManager(ByomManager.ByomSourceType.Microphone);
                                        // Stopping Byom sends the stop command and marks the item
                                        // inactive before the error dialog appears.
                                        if (ByomItem.IsCameraOn == false && ByomItem.IsVisible == false)
                                        {
                                            string jsonStr = new JsonFactory().GetByomStopJson();
                                            SendCommend(jsonStr);
                                            ByomItem.IsActive = false;
                                        }
                                        DialogManager.Register(new Dialog(Resources.Dialog_Byom_DeviceConnect, Resources.Dialog_Byom_ErrorMic, "OK", false));
                                        DialogManager.Dialog.ShowDialog();
                                    }));
                                    break;
                                case "camera":
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        ByomItem.IsCameraOn = false;
                                        DisableByomManager(ByomManager.ByomSourceType.Camera);
                                        if (ByomItem.IsAudioOn == false && ByomItem.IsVisible == false)
                                        {
                                            string jsonStr = new JsonFactory().GetByomStopJson();
                                            SendCommend(jsonStr);
                                            ByomItem.IsActive = false;
                                        }
                                        DialogManager.Register(new Dialog(Resources.Dialog_Byom_DeviceConnect, Resources.Dialog_Byom_ErrorCamera, "OK", false));
                                        DialogManager.Dialog.ShowDialog();
                                    }));
                                    break;
                            }
                            break;
                        // Device availability: a missing isAvailable counts as unavailable, which
                        // switches that source off and shows a notice.
                        case "refresh":
                            string mediaTypeRefresh = msgJson["mediaType"].ToString();
                            switch (mediaTypeRefresh)
                            {
                                case "audio":
                                    ByomItem.HasAudioDevice = msgJson.ContainsKey("isAvailable") ? (bool)msgJson["isAvailable"] : false;
                                    if (ByomItem.HasAudioDevice)
                                    {
                                        // Invoke waits until the source is enabled before the next
                                        // message is handled.
                                        Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            EnableByomManager(ByomManager.ByomSourceType.Microphone);
                                        }));
                                    }
                                    else
                                    {
                                        // The on flag is cleared on the receive path; only the
                                        // notice goes through the dispatcher.
                                        ByomItem.IsAudioOn = false;
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            DialogManager.Register(new Dialog(Resources.Dialog_Byom_DeviceConnect, Resources.Dialog_Byom_UnavailableMic, "OK", false));
                                            DialogManager.Dialog.ShowDialog();
                                        }));
                                    }
                                    break;
                                case "camera":
                                    ByomItem.HasCameraDevice = msgJson.ContainsKey("isAvailable") ? (bool)msgJson["isAvailable"] : false;
                                    if (ByomItem.HasCameraDevice)
                                    {
                                        Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            EnableByomManager(ByomManager.ByomSourceType.Camera);
                                        }));
                                    }
                                    else
                                    {
                                        ByomItem.IsCameraOn = false;
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            DialogManager.Register(new Dialog(Resources.Dialog_Byom_DeviceConnect, Resources.Dialog_Byom_UnavailableCamera, "OK", false));
                                            DialogManager.Dialog.ShowDialog();
                                        }));
                                    }
                                    break;
                            }
                            break;
                        // The source is ready, so its enable timer on the main window is stopped.
                        case "ready":
                            string mediaTypeReady = msgJson["mediaType"].ToString();
                            switch (mediaTypeReady)
                            {
                                case "audio":
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        ((MainWindow)Application.Current.MainWindow).StopByomMicEnableTimer();
                                    }));
                                    break;
                                case "camera":
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        ((MainWindow)Application.Current.MainWindow).StopByomCameraEnableTimer();
                                    }));
                                    break;
                            }
                            break;
                        // Byom feature switch: "on" clears IsOff; "off" shuts down any active
                        // session and then sets IsOff.
                        case "status":
                            string byomSwitch = msgJson["switch"].ToString();
                            switch (byomSwitch)
                            {
                                case "on":
                                    Log.srvlog.Debug("[byom] on");
                                    ByomItem.IsOff = false;
                                    break;
                                case "off":
                                    Log.srvlog.Debug("[byom] off");
                                    // Active sources are disabled first, then the stop command is
                                    // sent and the panel is swapped back to the service grid.
                                    if (ByomItem.IsActive)
                                    {
                                        if (ByomItem.IsAudioOn == true)
                                        {
                                            ByomItem.IsAudioOn = false;
                                            DisableByomManager(ByomManager.ByomSourceType.Microphone);
                                        }
                                        if (ByomItem.IsCameraOn == true)
                                        {
                                            ByomItem.IsCameraOn = false;
                                            DisableByomManager(ByomManager.ByomSourceType.Camera);
                                        }
                                        // Invoke waits for the UI to switch and the toast to show
                                        // before IsOff is set below.
                                        Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            ByomItem.IsActive = false;
                                            string jsonStr = new JsonFactory().GetByomStopJson();
                                            SendCommend(jsonStr);
                                            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                                            if (mainWindow.GridByom.Visibility == Visibility.Visible)
                                            {
                                                mainWindow.GridByom.Visibility = Visibility.Collapsed;
                                                mainWindow.GridService.Visibility = Visibility.Visible;
                                            }
                                            new Toast(Resources.Toast_Byom_Disable).Show();
                                        }));
                                    }
                                    // IsOff is set whether or not a session was active.
                                    ByomItem.IsOff = true;
                                    break;
                            }
                            break;
                    }
                    break;
            }
        }
    }
}
