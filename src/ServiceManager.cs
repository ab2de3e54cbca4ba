/*
 * Runs the client side of a casting session: it loads saved settings, starts and stops one cast
 * mode at a time, keeps a reconnect timeout, and finds hosts on the network. StartService first
 * stops the current mode through StopService, then builds the cast request for the new mode and
 * sends it over _client. ReconnectSameHost arms a timer through StartReconnectTimeoutAsync, marks
 * IsReconnectSameHost and restarts the socket client. ReconnectService then starts the saved mode
 * again and consumes that flag. Host discovery uses mDNS, Zeroconf or UDP, and only adds hosts to
 * HostList while the search grid is visible.
 */
using LormeLix.Service.ScreenCapture;
using LormeLix.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.Graphics.Capture;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public partial class ServiceManager : Notifier
    {
        /// <summary>
        /// Set when the reconnect timer runs out. While it is true, ReconnectSameHost returns at
        /// once and no new timer can be armed. Either button of the reconnect dialog clears it
        /// again.
        /// </summary>
        private bool _hasReconnectTimeoutOccurred;
        /// <summary>
        /// Set true when a timer is armed. Set false when another reconnect attempt arrives while
        /// that timer is still running.
        /// </summary>
        private bool _isFirstTimeReconnect;
        /// <summary>
        /// True only while the reconnect dialog is open; StartReconnectTimeoutAsync refuses to arm
        /// a timer during that time.
        /// </summary>
        private bool _isShowReconnectCountdownDialog;
        /// <summary>
        /// Host-side audio switch that SetAudioEnable applies to the WebRTC audio track; it starts
        /// enabled.
        /// </summary>
        private bool _hostAudioEnable = true;
        /// <summary>
        /// Host size used in Display mode to size the new RenderWindow and the Direct3D9 device.
        /// </summary>
        private int _hostWidth;
        private int _hostHeight;
        /// <summary>
        /// Owned by StartReconnectTimeoutAsync and null when no timer is pending.
        /// CancelReconnectTimeout cancels it, and the timer's finally block disposes it.
        /// </summary>
        private CancellationTokenSource _reconnectTimeoutCts;
        private UdpBroadcast _udpBroadcast;
        private UdpListener _udpListener;
        /// <summary>
        /// Created once in the constructor and replaced by a new window each time Display mode
        /// starts.
        /// </summary>
        private RenderWindow _renderWindow;
        private ServiceMode _currentMode;

        /// <summary>
        /// Writes go through SetField of the Notifier base rather than assigning the field
        /// directly.
        /// </summary>
        public ServiceMode CurrentMode
        {
            get => _currentMode;
            set => SetField(ref _currentMode, value);
        }

        public ServiceManager()
        {
            // The backing fields are loaded directly, so loading does not save the settings again.
            _allowListEnable = Properties.Settings.Default.AllowListEnable;
            // Like the allowlist flag above, these are loaded into backing fields rather than
            // through their properties.
            _selectPreferredMonitor = Properties.Settings.Default.SelectPreferredMonitor;
            _preferredMonitorIndex = Properties.Settings.Default.PreferredMonitorIndex;

            // The hook callbacks read the paths from this snapshot, so every change of the list,
            // the loading below included, renews it.
            AllowlistedExePaths.CollectionChanged += (s, e) =>
            {
                // A fresh list is built and assigned under the lock rather than changing the old
                // one, so a reader that already holds the previous list is not affected.
                lock (_allowlistSnapshotLock)
                    _allowlistedExePathsSnapshot = AllowlistedExePaths.Select(ae => ae.ExecutablePath).ToList();
            };
            // Each saved entry is "LocalizedName|ExecutablePath", as AllowlistSettingWindow writes it.
            if (Properties.Settings.Default.AllowlistPaths != null)
            {
                foreach (string saved in Properties.Settings.Default.AllowlistPaths)
                {
                    // Example: "Notes|C:\n.exe" gives parts ["Notes", "C:\n.exe"]. An entry with
                    // no delimiter gives one part, so the name and the path are both the whole
                    // string. With extra delimiters, the first part is the name and the last part
                    // is the path.
                    string[] parts = saved.Split(Config.AllowlistEntryDelimiter);
                    // Name and LocalizedName both take the first part, and the path always takes
                    // the last part.
                    AllowlistedExePaths.Add(new AllowlistEntry { Name = parts[0], LocalizedName = parts[0], ExecutablePath = parts[parts.Length - 1] });
                }
            }

            if (Properties.Settings.Default.ParingCodeList != null)
            {
                foreach (string code in Properties.Settings.Default.ParingCodeList)
                {
                    // Each saved code string is wrapped as a ParingCode in the same order it was
                    // saved.
                    ParingCodeList.Add(new ParingCode { Value = code });
                }
            }

            // These capture and render services are created once per manager and reused across
            // sessions. _keyParser is built from KeyCodeConfig, and the COM objects are set up
            // last.
            _captureApplication = new BasicSampleApplication();
            _d3d11Service = new Direct3D11Service();
            _d3d9Service = new Direct3D9Service();
            _renderWindow = new RenderWindow();
            _keyParser = new KeyParser(KeyCodeConfig);
            InitializeComObjects();
        }

        /// <summary>
        /// async void: callers cannot await it, and everything after the awaited SetCameraEnabled
        /// runs later on resume. StopService(true) runs first, so the previous mode's window closes
        /// as a restart before CurrentMode changes. The JSON built by the chosen branch is sent at
        /// the end. Display mode instead starts through SendStartCall inside its own branch.
        /// </summary>
        public async void StartService(ServiceMode mode)
        {
            Log.srvlog.Debug(string.Format("[StartService]mode: {0}", mode));
            StopService(true);
            CurrentMode = mode;
            // Clears any earlier cancellation so the new request starts fresh.
            _isReqeustCancelled = false;
            var json = "";

            switch (mode)
            {                
                case ServiceMode.Mirror:
                    {
                        // Maps the capture item type to the request's display type: PrimaryScreen
                        // and Screen give "duplicate", IndirectDisplay gives "extend", and Window
                        // gives "window". Any other type leaves the string empty.
                        var type = CaptureItem.ItemType;
                        var displayType = "";
                        switch (type)
                        {
                            case MirrorItem.Type.PrimaryScreen:
                            case MirrorItem.Type.Screen:
                                displayType = "duplicate";
                                break;
                            case MirrorItem.Type.IndirectDisplay:
                                displayType = "extend";
                                break;
                            case MirrorItem.Type.Window:
                                displayType = "window";
                                break;
                        }
                        json = new JsonFactory().GetCastRequestJson("screen", IsReconnectSameHost, "", displayType);

                        // The allowlist window-creation monitor runs for every mirror type except
                        // the primary screen. StopService stops it again when Mirror mode ends.
                        if (type != MirrorItem.Type.PrimaryScreen)
                        {
                            StartAllowlistWindowCreateMonitor();
                        }
                        break;
                    }
                case ServiceMode.Camera:
                    {
                        // Priority of the outcomes: hardware encode support sends the camera
                        // request. Otherwise, a busy capture device shows the in-use dialog.
                        // Anything else is treated as having no camera.
                        var (supportEncodeHardware, isCaptureDeviceUnavailable) = await SetCameraEnabled();

                        if (supportEncodeHardware)
                        {
                            json = new JsonFactory().GetCastRequestJson("camera", IsReconnectSameHost, "", "");
                        }
                        else if (isCaptureDeviceUnavailable)
                        {
                            Log.srvlog.Debug("[LoadCameraList] openCvCapturerIsNotAvailable");
                            var dialog = new Dialog(Properties.Resources.Dialog_Forbid_Cast_Title, Properties.Resources.Dialog_Camera_InUse, Properties.Resources.Dialog_Device_OK, false);
                            DialogManager.Register(dialog, DialogManager.Type.Others);
                            dialog.ShowDialog();
                            // The mode is reset and the home page restored only when the dialog
                            // returns true.
                            if (dialog.DialogResult == true)
                            {
                                CurrentMode = ServiceMode.None;
                                ResetHomePage();
                            }
                        }
                        else
                        {
                            Log.srvlog.Debug("[LoadCameraList] allVideoDevices.Count == 0");
                            var dialog = new Dialog(Properties.Resources.Dialog_Device_Check, Properties.Resources.Dialog_Camera_NoDevice, Properties.Resources.Dialog_Device_OK, false);
                            DialogManager.Register(dialog, DialogManager.Type.Others);
                            dialog.ShowDialog();
                            if (dialog.DialogResult == true)
                            {
                                CurrentMode = ServiceMode.None;
                                ResetHomePage();
                            }
                        }
                        break;
                    }
                case ServiceMode.Image:
                    {
                        // InitMediaShare runs only if CheckHttpUrlReserved succeeds, and both must
                        // succeed before the preview URL is placed in the request.
                        if (CheckHttpUrlReserved() && InitMediaShare())
                        {
                            var url = GetCastUrl(_mediaShareWindow.Service.PreviewUrl);
                            json = new JsonFactory().GetCastRequestJson("image", IsReconnectSameHost, url, "");
                        }
                        else
                        {
                            ResetHomePage();
                        }
                        break;
                    }
                case ServiceMode.Video:
                    {
                        if (CheckHttpUrlReserved() && InitMediaShare())
                        {
                            var url = GetCastUrl(_mediaShareWindow.Service.PreviewUrl);
                            json = new JsonFactory().GetCastRequestJson("video", IsReconnectSameHost, url, "");
                        }
                        else
                        {
                            ResetHomePage();
                        }
                        break;
                    }
                case ServiceMode.Display:
                    {
                        // Permission is checked before anything else. A host with permission but
                        // with sync disabled is still allowed when this client is the controller.
                        Log.srvlog.Info("[IsController]: " + IsController + " SynchronizeEnabled: " + SynchronizeEnabled + " SynchronizePermission: " + SynchronizePermission);
                        if (!SynchronizePermission)
                        {
                            CurrentMode = ServiceMode.None;
                            var dialog = new Dialog(Properties.Resources.Dialog_Synchronize_Interrupt_Title, Properties.Resources.Dialog_Synchronize_Permission_Description1 + "\n" + Properties.Resources.Dialog_Synchronize_Permission_Description2, "OK", false);
                            DialogManager.Register(dialog, DialogManager.Type.Others);
                            DialogManager.Dialog.ShowDialog();
                            ResetHomePage();
                        }
                        else if (!SynchronizeEnabled && !IsController)
                        {
                            CurrentMode = ServiceMode.None;
                            var dialog = new Dialog(Properties.Resources.Dialog_Synchronize_Disable_Title, Properties.Resources.Dialog_Synchronize_Disable_Description, "OK", false);
                            DialogManager.Register(dialog, DialogManager.Type.Others);
                            DialogManager.Dialog.ShowDialog();
                            ResetHomePage();
                        }
                        else {
                            // Touch and annotation flags are read from the old window before it is
                            // replaced, so the new window keeps the user's choices.
                            bool isTouchEnabled = _renderWindow.IsTouchEnabled;
                            bool isAnnotationEnabled = _renderWindow.IsAnnotationEnabled;

                            // This branch shows the window before it sets up the Direct3D9 device.
                            // It never sets IsController and never starts the buffer timer.
                            if (Config.TcpMirrorDownEnabled)
                            {
                                _lastFrameWidth = 0;
                                _lastFrameHeight = 0;
                                _renderWindow = new RenderWindow();
                                _renderWindow.Width = _hostWidth;
                                _renderWindow.Height = _hostHeight;
                                _renderWindow.SetHostInfo(_client, _hostWidth, _hostHeight);

                                _renderWindow.CalculateProperSize();
                                _renderWindow.IsTouchEnabled = isTouchEnabled;
                                _renderWindow.IsAnnotationEnabled = isAnnotationEnabled;
                                _renderWindow.IsSupportScreenshot = IsSupportScreenshot;
                                _renderWindow.CaptureEnabled = CaptureEnabled;

                                _renderWindow.Show();
                                _renderWindow.Activate();

                                _d3d9Service.InitDevice(_hostWidth, _hostHeight);
                                _d3d9Service.SetOffscreenFormat(true);
                            }
                            else
                            {
                                _lastFrameWidth = 0;
                                _lastFrameHeight = 0;
                                _renderWindow = new RenderWindow();
                                // Here the device is set up first, because its Status decides
                                // below whether the buffer timer is needed.
                                _d3d9Service.InitDevice(_hostWidth, _hostHeight);
                                _d3d9Service.SetOffscreenFormat(true);

                                // The buffer timer starts only when the status is neither
                                // Available_YV12 nor Unavailable.
                                if (_d3d9Service.Status != Direct3D9Service.Direct3DStatus.Available_YV12
                                    && _d3d9Service.Status != Direct3D9Service.Direct3DStatus.Unavailable)
                                {
                                    _renderWindow.StartBufferTimer();
                                }

                                _renderWindow.Width = _hostWidth;
                                _renderWindow.Height = _hostHeight;
                                _renderWindow.IsController = IsController;

                                _renderWindow.SetHostInfo(_client, _hostWidth, _hostHeight);

                                _renderWindow.CalculateProperSize();
                                _renderWindow.IsTouchEnabled = isTouchEnabled;
                                _renderWindow.IsAnnotationEnabled = isAnnotationEnabled;
                                _renderWindow.IsSupportScreenshot = IsSupportScreenshot;
                                _renderWindow.CaptureEnabled = CaptureEnabled;

                                _renderWindow.Show();
                                _renderWindow.Activate();
                            }

                            // The start call is sent only after the render window has been shown
                            // and activated.
                            SendStartCall();
                        }
                        break;
                    }
            }

            // The flag is one-shot: the request built above has already read it, so it is cleared
            // before sending and later requests are ordinary casts.
            if (IsReconnectSameHost)
            {
                IsReconnectSameHost = false;
                Log.srvlog.Info(string.Format("set IsReconnectSameHost to false: {0}", IsReconnectSameHost));
            }
            _client.Send(json, SocketClientService.InfoType.Command);
        }

        /// <summary>
        /// Returns the URL unchanged when the host does not support encryption; otherwise returns
        /// the string produced by AesGcmHelper.AesEncrypt.
        /// </summary>
        private string GetCastUrl(string rawUrl)
        {
            if (!IsSupportEncryption)
            {
                return rawUrl;
            }

            return AesGcmHelper.AesEncrypt(rawUrl);
        }

        public void StopByomService()
        {
            // Hides the grid only if the item is visible.
            if (ByomItem.IsVisible)
            {
                ((MainWindow)System.Windows.Application.Current.MainWindow).GridByom.Visibility = System.Windows.Visibility.Collapsed;
            }

            // IsActive is cleared here only when neither camera nor audio is on; otherwise each
            // active source is disabled through DisableByomManager.
            if (!ByomItem.IsCameraOn && !ByomItem.IsAudioOn)
            {
                ByomItem.IsActive = false;
            }

            if (ByomItem.IsCameraOn)
            {
                DisableByomManager(ByomManager.ByomSourceType.Camera);
            }
            if (ByomItem.IsAudioOn)
            {
                DisableByomManager(ByomManager.ByomSourceType.Microphone);
            }
        }

        /// <summary>
        /// Closes whatever belongs to CurrentMode and then sets the mode to None. isRestart reaches
        /// only the canvas, render and webcam windows, through their IsRestart flags, before they
        /// close. The picker and the media share window close without it.
        /// </summary>
        public void StopService(bool isRestart = false)
        {
            switch (CurrentMode)
            {
                case ServiceMode.None:
                    _picker?.Close();
                    break;
                case ServiceMode.Image:
                case ServiceMode.Video:
                    _mediaShareWindow?.Close();
                    break;
                case ServiceMode.Mirror:
                    // The canvas is closed only if it is still open. PickerState moves back from
                    // NextOn to FirstOn only in that case.
                    if (ClientCanvas != null && !ClientCanvas.IsClosed)
                    {
                        ClientCanvas.IsRestart = isRestart;
                        ClientCanvas.Close();
                        if (PickerState == State.NextOn)
                            PickerState = State.FirstOn;
                    }
                    _picker?.Close();
                    StopAllowlistWindowCreateMonitor();
                    break;
                case ServiceMode.Display:
                    if (_renderWindow != null && !_renderWindow.IsClosed)
                    {
                        _renderWindow.IsRestart = isRestart;
                        _renderWindow.Close();
                    }
                    break;
                case ServiceMode.Camera:
                    if (_webcamWindow != null && !_webcamWindow.IsClosed)
                    {
                        _webcamWindow.IsRestart = isRestart;
                        _webcamWindow.Close();
                    }
                    break;
            }
            CurrentMode = ServiceMode.None;
        }

        /// <summary>
        /// Does nothing when there is no client yet.
        /// </summary>
        public void SendCommend(string json)
        {
            _client?.Send(json, SocketClientService.InfoType.Command);
        }

        public void Disconnect()
        {
            // The socket is stopped before the UI is updated for a closed connection.
            _client.Stop();
            UIChangeByClosingSocket();
        }

        /// <summary>
        /// Connects to a possibly different host. Order: stop the socket, stop the current mode,
        /// stop the BYOM sources if active, reset settings, and only then open the new client.
        /// </summary>
        public void Reconnect(string ip, ushort port)
        {
            _client.Stop();
            StopService();
            if (ByomItem.IsActive)
            {
                StopByomService();
            }
            ResetSettings();
            StartSocketClient(ip, port);
        }

        /// <summary>
        /// Declared async but awaits nothing, so it runs to the end synchronously.
        /// StartReconnectTimeoutAsync is async void and not awaited: it returns at its first await,
        /// so the socket restarts while the timer counts. CurrentMode is set to the mode saved in
        /// _reconnectMode, which ReconnectService restarts.
        /// </summary>
        public async Task ReconnectSameHost(string ip, ushort port)
        {
            Log.srvlog.Debug("[ReconnectSameHost] try to reconnect");
            // After a timeout, further attempts are ignored until the reconnect dialog clears this
            // flag.
            if (_hasReconnectTimeoutOccurred)
            {
                Log.srvlog.Debug("[ReconnectSameHost] " + string.Format("but _hasReconnectTimeoutOccurred is {0}, ", _hasReconnectTimeoutOccurred) + "return");
                return;
            }

            StartReconnectTimeoutAsync(ip, port);

            Log.srvlog.Debug(string.Format("[ReconnectSameHost] start ReconnectSameHost ip: {0}, port: {1}", ip, port));
            IsReconnectSameHost = true;
            CurrentMode = _reconnectMode;
            StartSocketClient(ip, port);
        }

        /// <summary>
        /// Reads the field once into a local. Does nothing when no timer is pending. Clearing
        /// _isReconnectTimerRunning lets the next attempt arm a new timer.
        /// </summary>
        private void CancelReconnectTimeout()
        {
            var cts = _reconnectTimeoutCts;
            if (cts != null)
            {
                // Cancelling ends the pending Task.Delay with TaskCanceledException, which
                // StartReconnectTimeoutAsync catches and logs.
                cts.Cancel();
                cts.Dispose();
                _reconnectTimeoutCts = null;
                _isReconnectTimerRunning = false;
            }
        }

        /// <summary>
        /// Only the first attempt in a series arms a timer; later attempts return at the guard and
        /// do not restart the countdown. For example, with Config.AutoReconnectTotalSeconds at 30,
        /// the client is stopped 30 seconds after the first attempt, however many attempts follow.
        /// </summary>
        private async void StartReconnectTimeoutAsync(string ip, ushort port)
        {
            // Another attempt while the timer runs only marks that this is no longer the first
            // reconnect.
            if (_isReconnectTimerRunning)
            {
                _isFirstTimeReconnect = false;
                Log.srvlog.Debug("[StartReconnectTimeoutAsync] " + string.Format("_isReconnectTimerRunning is {0}, ", _isReconnectTimerRunning) + string.Format("set _isFirstTimeReconnect to {0}", _isFirstTimeReconnect));
            }
            if (_isShowReconnectCountdownDialog || _hasReconnectTimeoutOccurred || _isReconnectTimerRunning)
            {
                Log.srvlog.Debug("[StartReconnectTimeoutAsync] " + string.Format("but _isShowReconnectCountdownDialog is {0}, ", _isShowReconnectCountdownDialog)
                                                                + string.Format("_hasReconnectTimeoutOccurred is {0}, ", _hasReconnectTimeoutOccurred)
                                                                + string.Format("_isReconnectTimerRunning is {0}, ", _isReconnectTimerRunning)
                                                                + "return");
                return;
            }
            _isReconnectTimerRunning = true;
            _isFirstTimeReconnect = true;
            _reconnectTimeoutCts = new CancellationTokenSource();
            var token = _reconnectTimeoutCts.Token;
            Log.srvlog.Debug(string.Format("[StartReconnectTimeoutAsync] try to set {0}s timer", Config.AutoReconnectTotalSeconds));
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(Config.AutoReconnectTotalSeconds), token);

                // On expiry the timeout flag is set before the client stops, so any
                // ReconnectSameHost call from now on returns at once.
                _hasReconnectTimeoutOccurred = true;
                _isReconnectTimerRunning = false;
                Log.srvlog.Warn("[StartReconnectTimeoutAsync] Reconnect timeout, try to shutting down client.");
                _client?.Stop();
                IsConnecting = false;
                Log.srvlog.Info("[StartReconnectTimeoutAsync] Client shutdown completed.");

                // The dialog is built and shown through the Dispatcher because it is a window.
                // ShowDialog blocks inside the callback until the user answers.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _isShowReconnectCountdownDialog = true;
                    var dialog = new ReconnectDialog(Properties.Resources.Dialog_Reconnect_Title, Properties.Resources.Dialog_Reconnect_Description, Properties.Resources.Dialog_Reconnect, Properties.Resources.Dialog_Reconnect_OK);
                    DialogManager.Register(dialog, DialogManager.Type.Others);
                    dialog.ShowDialog();
                    if (dialog.DialogResult == true)
                    {
                        _hasReconnectTimeoutOccurred = false;
                        Log.srvlog.Info("[StartReconnectTimeoutAsync] this reconnect due to user choose to reconnect");
                        // _isShowReconnectCountdownDialog is still true here, so the nested
                        // StartReconnectTimeoutAsync call returns at its guard. This user-chosen
                        // retry therefore runs without a new timer.
                        ReconnectSameHost(ip, port);
                    }
                    else
                    {
                        _hasReconnectTimeoutOccurred = false;
                        // Declining also clears the flag, so the next connection does not ask the
                        // host to resume the old session.
                        IsReconnectSameHost = false;
                    }
                    _isShowReconnectCountdownDialog = false;
                });
            }
            catch (TaskCanceledException)
            {
                Log.srvlog.Debug("[StartReconnectTimeoutAsync] Timer canceled.");
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("[StartReconnectTimeoutAsync] Exception: " + ex.Message);
            }
            finally
            {
                // Runs on every exit path, so the field is null afterwards and the next timer
                // creates its own source.
                _reconnectTimeoutCts?.Dispose();
                _reconnectTimeoutCts = null;
            }
        }

        /// <summary>
        /// Restarts the mode that was active before the reconnect and checks the matching main
        /// window button. StartService is async void, so an exception thrown after its first await
        /// does not reach this catch.
        /// </summary>
        public async Task ReconnectService()
        {
            Log.srvlog.Debug("[ReconnectService] start ReconnectService");
            try
            {
                var main = Application.Current.MainWindow as MainWindow;
                switch (CurrentMode)
                {
                    case ServiceMode.Image:
                        {
                            main.ButtonPicture.IsChecked = true;
                            StartService(CurrentMode);
                            break;
                        }
                    case ServiceMode.Video:
                        {
                            main.ButtonVideo.IsChecked = true;
                            StartService(CurrentMode);
                            break;
                        }
                    case ServiceMode.Camera:
                        {
                            main.ButtonCamera.IsChecked = true;
                            StartService(CurrentMode);
                            // The service is locked only for Camera and Mirror, after StartService
                            // has been called.
                            main.IsServiceLocked = true;
                            break;
                        }
                    case ServiceMode.Mirror:
                        {
                            main.ButtonMirror.IsChecked = true;
                            // Restores the item saved before the connection dropped, so the same
                            // window or display is captured again.
                            CaptureItem = _captureItemBackup;
                            if (CaptureItem.IsWindow)
                            {
                                try
                                {
                                    // A capture item is built from the window handle. If
                                    // Util.IsIconic reports the window, Util.ShowWindowAsync is
                                    // called on it before it is brought to the foreground.
                                    GraphicsCaptureItem item = CaptureHelper.CreateItemForWindow(CaptureItem.Handle);
                                    if (item != null)
                                    {
                                        if (Util.IsIconic(CaptureItem.Handle))
                                        {
                                            Util.ShowWindowAsync(CaptureItem.Handle, 1);
                                        }
                                        Util.SetForegroundWindow(CaptureItem.Handle);
                                        _captureApplication.StartCaptureFromItem(item, _castFps);
                                        SetClientCanvas();
                                    }
                                    // Only an exception skips setting IsSpecifiedWindow here. A
                                    // null item skips starting the capture but still sets the
                                    // flag.
                                    IsSpecifiedWindow = true;
                                }
                                catch (Exception ex)
                                {
                                    Log.srvlog.Error($"[WindowAppReconnect] CreateItemForWindow Error Name: {CaptureItem.Name} Handle: {CaptureItem.Handle} msg: {ex.ToString()}");
                                }
                            }
                            else
                            {
                                if (CaptureItem.ItemType == MirrorItem.Type.IndirectDisplay)
                                {
                                    // The indirect display is used only when Util.IsIddInstalled
                                    // reports it.
                                    bool iddInstalled = Util.IsIddInstalled();
                                    if (iddInstalled)
                                    {
                                        ExtendedDesktop = true;
                                        if (ExtendedDesktop)
                                        {
                                            Util.ExtendDisplays();
                                        }

                                        var tcs = new TaskCompletionSource<bool>();
                                        EventHandler reconnectIddHandler = null;
                                        reconnectIddHandler = (object sender, EventArgs args) =>
                                        {
                                            // The handler removes itself before anything else, so
                                            // it runs at most once for this reconnect.
                                            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= reconnectIddHandler;
                                            GetIdd(sender, args);
                                            tcs.SetResult(true);
                                        };
                                        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += reconnectIddHandler;
                                        // The capture below needs the handle that GetIdd stores.
                                        // The wait is capped at 5 seconds, as in
                                        // StartCreatePickerAsync: when the display was already
                                        // extended no change is raised, so the handler is detached
                                        // and GetIdd looks the display up as it is.
                                        if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(5))) != tcs.Task)
                                        {
                                            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= reconnectIddHandler;
                                            GetIdd(null, EventArgs.Empty);
                                        }
                                    }
                                    else
                                    {
                                        // After this dialog the code still goes on to
                                        // CreateItemForMonitor with the handle the item already
                                        // has.
                                        Dialog dialog = new Dialog(Properties.Resources.Dialog_Idd_Title, Properties.Resources.Dialog_Idd_Description, "OK", false);
                                        DialogManager.Register(dialog, DialogManager.Type.Others);
                                        DialogManager.Dialog.ShowDialog();
                                    }
                                }

                                try
                                {
                                    // The same capture path serves both screens and the indirect
                                    // display, using the monitor handle on CaptureItem.
                                    GraphicsCaptureItem item = CaptureHelper.CreateItemForMonitor(CaptureItem.Handle);
                                    if (item != null)
                                    {
                                        _captureApplication.StartCaptureFromItem(item, _castFps);
                                        SetClientCanvas();
                                    }
                                    IsSpecifiedWindow = true;
                                }
                                catch (Exception ex)
                                {
                                    Log.srvlog.Error($"[MonitorReconnect] CreateItemForMonitor Error Name: {CaptureItem.Name} Handle: {CaptureItem.Handle} msg: {ex.ToString()}");
                                }
                            }

                            // The mode restarts only when a capture target was set up.
                            // Util.CalculateScreenResolution runs before StartService builds its
                            // request.
                            if (IsSpecifiedWindow)
                            {
                                main.IsServiceLocked = true;
                                Util.CalculateScreenResolution();

                                StartService(CurrentMode);
                            }
                            else
                            {
                                // On failure, the reconnect flag is dropped, the mirror button is
                                // unchecked, both item types are reset to None and the extended
                                // desktop state is cleared.
                                if (IsReconnectSameHost)
                                {
                                    IsReconnectSameHost = false;
                                }
                                main.ButtonMirror.IsChecked = false;
                                CaptureItem.ItemType = MirrorItem.Type.None;
                                _lastCaptureItemType = MirrorItem.Type.None;
                                ResetExtendedDesktop();
                            }

                            break;
                        }
                    case ServiceMode.Display:
                        {
                            main.ButtonReceive.IsChecked = true;
                            StartService(CurrentMode);
                            break;
                        }
                    case ServiceMode.None:
                        {
                            // There is nothing to restart, so the one-shot flag is cleared here
                            // instead of in StartService.
                            IsReconnectSameHost = false;
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("[ReconnectService] Exception: " + ex.Message);
            }
        }

        public void ResetExtendedDesktop()
        {
            // Does nothing when ExtendedDesktop is already false; otherwise ExtendScreenHandle is
            // set to new IntPtr(-1).
            if (ExtendedDesktop)
            {
                ExtendedDesktop = false;
                ExtendScreenHandle = new IntPtr(-1);
            }
        }

        /// <summary>
        /// Its signature fits EventHandler, so it serves as the display-change handler and is also
        /// called directly with a null sender after the wait times out. It looks the target device
        /// up by its fixed name. A zero HMONITOR means the device was not found: the extended
        /// desktop state is reset and CaptureItem is left unchanged. Otherwise the handle and area
        /// are copied into CaptureItem and the handle into ExtendScreenHandle.
        /// </summary>
        private void GetIdd(object sender, EventArgs e)
        {
            Log.srvlog.Info("DisplaySettingsChanged completed.");
            var monitorInfo = MonitorEnumerationHelper.GetTargetDevice("InstaShare2Idd Device");
            if (monitorInfo.Hmon == IntPtr.Zero)
            {
                Log.srvlog.Info("Can not find InstaShare2Idd Device, GetTargetDevice return handle: " + monitorInfo.Hmon.ToString());
                ResetExtendedDesktop();
                return;
            }

            CaptureItem.Handle = monitorInfo.Hmon;
            CaptureItem.Area = monitorInfo.MonitorArea;
            ExtendScreenHandle = monitorInfo.Hmon;
        }

        /// <summary>
        /// async void. The host list is cleared and a new token source is created before discovery
        /// starts. A major OS version of 10 uses mDNS; any other version awaits the Zeroconf
        /// service.
        /// </summary>
        public async void StartBonjour()
        {
            HostList.Clear();
            _tokenSource = new CancellationTokenSource();

            if (Environment.OSVersion.Version.Major == 10)
            {
                StartMdns();
            }
            else
            {
                await StartZeroconfService();
            }
        }

        public void StopBonjour()
        {
            // Cancels the token created in StartBonjour. The mDNS timer and _mdns are released
            // only on the same major-version-10 branch that started them.
            _tokenSource.Cancel();
            if (Environment.OSVersion.Version.Major == 10)
            {
                _mdnsTimer?.Stop();
                _mdns.Dispose();
            }
        }

        public void RefreshBonjour()
        {
            // The list is cleared only while the search grid is visible; otherwise the current
            // hosts are kept.
            var shouldClearHostList = ((MainWindow)Application.Current.MainWindow).GridSearch.Visibility == Visibility.Visible;
            if (shouldClearHostList)
            {
                Log.srvlog.Info("[RefreshBonjour] GridSearch is visible, clearing HostList");
                HostList.Clear();
            }
            else
            {
                Log.srvlog.Info("[RefreshBonjour] GridSearch is not visible, keeping HostList");
            }
        }

        /// <summary>
        /// Changes the track only while a WebRTC session is connected. Mirror mode uses the host
        /// flag alone. Camera mode also requires the webcam's microphone: for example, host true
        /// and MicEnable false turns the track off. Every other mode is left unchanged.
        /// </summary>
        public void SetAudioEnable()
        {
            Log.srvlog.Debug(string.Format("Host Audio Enable: {0}", _hostAudioEnable));
            switch (CurrentMode)
            {
                case ServiceMode.Mirror:
                    if (_webRTCService != null && _webRTCService.GetSession().IsConnect)
                    {
                        _webRTCService.GetSession().WebRtc.SetAudioTrackEnabled(_hostAudioEnable);
                    }
                    break;
                case ServiceMode.Camera:
                    if (_webcamWindow != null)
                    {
                        Log.srvlog.Debug(string.Format("Client Camera Audio Enable: {0}", _webcamWindow.MicEnable));
                        var isEnabled = _hostAudioEnable && _webcamWindow.MicEnable;
                        if (_webRTCService != null && _webRTCService.GetSession().IsConnect)
                        {
                            _webRTCService.GetSession().WebRtc.SetAudioTrackEnabled(isEnabled);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        public void ShowRecordDialog()
        {
            // An empty pairing-code list gets a plain message dialog instead of the record dialog.
            // Either registered dialog is then shown through DialogManager.Dialog.
            if (ParingCodeList.Count == 0)
            {
                var dialog = new Dialog(Properties.Resources.Dialog_Record_Title, Properties.Resources.Dialog_Record_None_Message, Properties.Resources.Dialog_Back, false);
                DialogManager.Register(dialog, DialogManager.Type.Others);
            }
            else
            {
                DialogManager.Register(new ConnectRecordDialog(), DialogManager.Type.Others);
            }
            DialogManager.Dialog.ShowDialog();
        }

        public bool ShowFloatingDialog()
        {
            DialogManager.Register(new FloatingDialog(ControlMirrorList), DialogManager.Type.Floating);
            // Registers the floating dialog built from ControlMirrorList and returns the Value of
            // its ShowDialog result.
            return DialogManager.Dialog.ShowDialog().Value;
        }

        /// <summary>
        /// The broadcast callback is marshalled to the UI thread with Dispatcher.Invoke before it
        /// touches HostList or the main window. Hosts are deduplicated by IPv4: a new address is
        /// added, and a single match with another name is renamed. More than one match is left
        /// alone, and replies that arrive while the search grid is hidden are dropped.
        /// </summary>
        public void UdpBroadcastStart()
        {
            _udpBroadcast = new UdpBroadcast();
            _udpBroadcast.OnUdpCallback += (Host host) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (((MainWindow)Application.Current.MainWindow).GridSearch.Visibility == Visibility.Visible)
                    {
                        // findhosts is a lazy query, so Count() and First() each scan HostList
                        // again.
                        IEnumerable<Host> findhosts = HostList.Where(h => h.IPv4 == host.IPv4);
                        if (findhosts.Count() == 0)
                        {
                            Log.srvlog.Debug(string.Format("[UdpBroadcast]: {0} {1} {2} {3} {4} {5} Added.", host.Name, host.IPv4, host.Uid, host.Port, host.IPSource, host.IsFavorite));
                            HostList.Add(host);
                        }
                        else if (findhosts.Count() == 1)
                        {
                            if (findhosts.First().Name != host.Name)
                            {
                                Log.srvlog.Debug(string.Format("[UdpBroadcast]: {0} {1} {2} {3} {4} {5} Change Name.", host.Name, host.IPv4, host.Uid, host.Port, host.IPSource, host.IsFavorite));
                                findhosts.First().Name = host.Name;
                            }
                        }
                    }
                });
            };
            _udpBroadcast.Start();
        }

        public void UdpBroadcastStop()
        {
            // Stops the instance created by the last UdpBroadcastStart call.
            _udpBroadcast.Stop();
        }

        /// <summary>
        /// Same rules as UdpBroadcastStart: callbacks run on the UI thread, IPv4 is the key, and
        /// hosts count only while the search grid is visible. Only the name, address and port are
        /// logged.
        /// </summary>
        public void UdpListenerStart()
        {
            _udpListener = new UdpListener();
            _udpListener.OnUdpCallback += (Host host) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (((MainWindow)Application.Current.MainWindow).GridSearch.Visibility == Visibility.Visible)
                    {
                        IEnumerable<Host> findhosts = HostList.Where(h => h.IPv4 == host.IPv4);
                        if (findhosts.Count() == 0)
                        {
                            Log.srvlog.Debug(string.Format("[UdpListener]: {0} {1} {2} Added.", host.Name, host.IPv4, host.Port));
                            HostList.Add(host);
                        }
                        else if (findhosts.Count() == 1)
                        {
                            if (findhosts.First().Name != host.Name)
                            {
                                Log.srvlog.Debug(string.Format("[UdpListener]: {0} {1} {2} Change Name.", host.Name, host.IPv4, host.Port));
                                findhosts.First().Name = host.Name;
                            }
                        }
                    }
                });
            };
            // The callback is attached before Start, so no host reply that the listener raises is
            // missed.
            _udpListener.Start();
        }
    }
}
