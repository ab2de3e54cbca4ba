/*
 * Code-behind for the main window: it moves the user between page grids (search, service, control,
 * BYOM, file share, network test and their tutorial overlays) and passes button actions to a
 * single ServiceManager, which is also the DataContext for bindings. The constructor starts
 * discovery and UDP broadcast and listening, and OnSourceInitialized hooks the window procedure
 * for show requests and lid open and close notifications. Pages hand off by collapsing one grid
 * and showing another, and several IsVisibleChanged handlers react by swapping in a one-time
 * tutorial overlay that a mouse click dismisses. File-share downloads run as parallel WebClient
 * transfers into temp files, tallied under a lock so the last one to finish shows a single batch
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using LormeLix.Service;
using LormeLix.Properties;
using Microsoft.Win32;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// WndProc looks for WM_POWERBROADCAST with PBT_POWERSETTINGCHANGE as wParam; that pair
        /// carries the lid-switch notification registered in OnSourceInitialized.
        /// </summary>
        private const int WM_POWERBROADCAST = 0x0218;
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        /// <summary>
        /// Bounds of the WinEvent range hooked while mirroring is started: every event id from
        /// minimize-start up to object-hide reaches the callback, and WINEVENT_SKIPOWNPROCESS drops
        /// events raised by this process's own windows.
        /// </summary>
        private const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
        private const uint EVENT_OBJECT_HIDE = 0x8003;
        private const uint WINEVENT_SKIPOWNPROCESS = 0x0002;

        /// <summary>
        /// Created once in the constructor and never replaced; because it is the DataContext, every
        /// handler and every binding work on the same instance.
        /// </summary>
        private ServiceManager _manager;
        /// <summary>
        /// Press-and-hold timer for the refresh button: mouse down starts it and mouse up stops it,
        /// so the MiracastDialog opens only if the button is held for the whole interval.
        /// </summary>
        private DispatcherTimer _miraTimer;

        /// <summary>
        /// Time window for the hidden seven-tap log upload gesture; the counter is only meaningful
        /// while this timer runs and is set back to zero when it fires.
        /// </summary>
        private DispatcherTimer _logUploadTimer;
        private int _logUploadCounter;

        /// <summary>
        /// One timer per BYOM toggle that re-enables the toggle after a timeout; null whenever no
        /// timer is pending.
        /// </summary>
        private DispatcherTimer _byomCameraEnableTimer;
        private DispatcherTimer _byomMicEnableTimer;

        /// <summary>
        /// Tallies for the current download batch, read and written under _downloadCounterLock;
        /// they are reset both when a batch starts and after its summary is shown.
        /// </summary>
        private int _currentDownloadSuccessCount;
        private int _currentDownloadFailCount;
        private int _currentDownloadCompletedCount;
        /// <summary>
        /// Set by CancelAllDownloadsFromService so the batch summary toast or error dialog is
        /// suppressed; cleared together with the counters.
        /// </summary>
        private bool _cancelledByService;
        private readonly object _downloadCounterLock = new object();

        /// <summary>
        /// While true, the preview handlers of the mirror and service toggles swallow clicks, so
        /// another service start cannot be triggered during one in progress.
        /// </summary>
        public bool IsServiceLocked { get; set; }

        /// <summary>
        /// Discovery, UDP broadcast and UDP listening start here, before the window is shown, so
        /// the host list can fill while the UI loads.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            _manager = new ServiceManager();
            DataContext = _manager;

            _miraTimer = new DispatcherTimer();
            _miraTimer.Interval = TimeSpan.FromMilliseconds(Config.miracastPressTimeout);
            _miraTimer.Tick += (s, args) =>
            {
                // Stopping before ShowDialog matters: the modal dialog runs its own message loop,
                // in which a still-running DispatcherTimer would keep raising Tick and open more
                // dialogs.
                _miraTimer.Stop();

                View.MiracastDialog miracastDialog = new View.MiracastDialog();
                miracastDialog.ShowDialog();
            };

            _logUploadTimer = new DispatcherTimer();
            // The tap window reuses Config.miracastPressTimeout; all seven taps must land before
            // this single tick clears the count.
            _logUploadTimer.Interval = TimeSpan.FromMilliseconds(Config.miracastPressTimeout);
            _logUploadTimer.Tick += (s, args) =>
            {
                _logUploadTimer.Stop();
                _logUploadCounter = 0;
            };

            // These start calls run on every construction; ButtonStartTest_Click and the connect
            // paths stop discovery again when they need it off.
            _manager.StartBonjour();
            _manager.UdpBroadcastStart();
            _manager.UdpListenerStart();

        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The HWND only exists once the source is initialized, which is why the power
            // registration and the message hook are set up here rather than in the constructor.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            // Asks for lid-switch power setting changes to be delivered to this window's handle,
            // where WndProc receives them.
            WebRtc.NET.Utils.Util.RegisterPowerSettingNotification(source.Handle, WebRtc.NET.Utils.Util.GUID_LIDSWITCH_STATE_CHANGE, 0);
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_SHOWME is a message id defined in Util; receiving it re-shows the window that
            // Mainwindow_Closing only hid.
            if(msg == WebRtc.NET.Utils.Util.WM_SHOWME)
                Show();
            else if (msg == WM_POWERBROADCAST && wParam.ToInt32() == PBT_POWERSETTINGCHANGE)
            {
                // lParam points to a POWERBROADCAST_SETTING; for the lid-switch setting its Data
                // is 0 when the lid closes and 1 when it opens, and any other value falls through
                // the switch untouched.
                var ps = (WebRtc.NET.Utils.Util.POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(WebRtc.NET.Utils.Util.POWERBROADCAST_SETTING));
                switch(ps.Data)
                {
                    case 0:
                    {
                        WebRtc.NET.Utils.Log.srvlog.Debug("Laptop is closed.");
                        if (_manager != null)
                        {
                            // Marks the device as closed and skips capture so streaming pauses
                            // while the lid is shut.
                            _manager.DeviceClosed = true;
                            _manager.SkipCapture();
                        }
                        else
                        {
                            WebRtc.NET.Utils.Log.srvlog.Debug("_manager is null.");
                        }
                        break;
                    }
                    case 1:
                    {
                        WebRtc.NET.Utils.Log.srvlog.Debug("Laptop is opened.");
                        if (_manager != null)
                        {
                            _manager.DeviceClosed = false;
                            // If the host connection dropped while the lid was closed, the UI
                            // returns to the search page and a connect-error dialog appears; the
                            // flag is cleared afterward so the dialog shows only once per drop.
                            if (_manager.GetHostDisconnect)
                            {
                                _manager.ResetPageToSearchUI();
                                // WndProc already runs on the UI thread, so Invoke executes this
                                // block directly and the dialog blocks until dismissed before the
                                // flag is cleared.
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    DialogManager.Register(new View.Dialog(Properties.Resources.Dialog_ConnectError_Title, Properties.Resources.Dialog_ConnectError_Description, "OK", false), DialogManager.Type.Others);
                                    DialogManager.Dialog.ShowDialog();
                                }));
                                _manager.GetHostDisconnect = false;
                            }
                            // Capture is resumed only if it is not already resumed, so a repeated
                            // open notification does not restart it.
                            if(!_manager.IsResumeCapture)
                            {
                                _manager.ResumeCapture();
                            }
                        }
                        else
                        {
                            WebRtc.NET.Utils.Log.srvlog.Debug("_manager is null.");
                        }
                        break;
                    }
                }
            }

            // handled is never set, so WPF keeps processing every message normally after this
            // hook.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Closing is cancelled and the window hidden instead, so the process and its services keep
        /// running; a WM_SHOWME message brings the window back.
        /// </summary>
        private void Mainwindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Hide();
            e.Cancel = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Gives the manager this window's HWND after load; the handle is read from the
            // already-created source.
            _manager.InstaShare2Handle = new WindowInteropHelper(this).Handle;
        }

        public void SetGridSearchVisible()
        {
            GridSearch.Visibility = Visibility.Visible;
            GridService.Visibility = Visibility.Collapsed;
        }

        public void SetGridServiceVisible()
        {
            // SelectedValue is copied while GridService is still collapsed, so
            // ComboBoxDevices_SelectionChanged sees a hidden service page and does not call
            // Reconnect for this programmatic change.
            if (GridService.Visibility == Visibility.Collapsed)
            {
                ComboBoxDevices.SelectedValue = HostListGrid.SelectedValue;
                GridSearch.Visibility = Visibility.Collapsed;
                GridService.Visibility = Visibility.Visible;
            }
        }

        public void SetGridControlVisible()
        {
            // Only moves from the request page to the main control page; if the request page is
            // not showing, nothing changes.
            if (GridControlRequest.Visibility == Visibility.Visible)
            {
                GridControlRequest.Visibility = Visibility.Collapsed;
                GridControlMain.Visibility = Visibility.Visible;
            }
        }

        public void ShowGridControl()
        {
            // The target page depends on IsController: the controller gets the main control page,
            // anyone else the request page; the window is brought to the front even when the
            // service page was not visible.
            if(GridService.Visibility == Visibility.Visible)
            {
                GridService.Visibility = Visibility.Collapsed;
                if (_manager.IsController)
                {
                    GridControlMain.Visibility = Visibility.Visible;
                }
                else
                {
                    GridControlRequest.Visibility = Visibility.Visible;
                }
            }
            ShowWindowOnTop();
        }

        public void SetGridControlCollapsed()
        {
            // Either control page (main or advance) returns to the service page; both are
            // collapsed so neither remains behind it.
            if (GridControlMain.Visibility == Visibility.Visible || GridControlAdvance.Visibility == Visibility.Visible)
            {
                GridControlMain.Visibility = Visibility.Collapsed;
                GridControlAdvance.Visibility = Visibility.Collapsed;
                GridService.Visibility = Visibility.Visible;
            }
        }

        public void ShowWindowOnTop()
        {
            // When the form is shown show it as the top most, bring it to focus and then make it non-top most.
            WindowState = WindowState.Normal;
            this.Activate();
            this.Topmost = true;
            this.Topmost = false;
            Focus();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any left click dismisses whichever tutorial overlay is showing and restores the page
            // it covered; the related setting was already saved when the overlay appeared, so it
            // does not come back.
            if (GridSearchTutorial.Visibility == Visibility.Visible)
            {
                GridSearchTutorial.Visibility = Visibility.Collapsed;
                GridSearch.Visibility = Visibility.Visible;
            }
            if (GridControlMainTutorial.Visibility == Visibility.Visible)
            {
                GridControlMainTutorial.Visibility = Visibility.Collapsed;
                GridControlMain.Visibility = Visibility.Visible;
            }
            if (GridServiceTutorial.Visibility == Visibility.Visible)
            {
                GridServiceTutorial.Visibility = Visibility.Collapsed;
                GridService.Visibility = Visibility.Visible;
            }
        }

        private void GridSearch_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The menu items live in the window template, so they are looked up by name; the
            // network test item is shown only while the search page is visible.
            MenuItem itemNetworkTest = ((MenuItem)this.Template.FindName("MenuItemNetworkTest", this));
            itemNetworkTest.Visibility = GridSearch.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            // admin or not admin but before updating by installer(Submenu only appears when MainWindow is visible)
            // refer to original design, but modify to compatible with the cases of NonInstaller
            MenuItem itemVersionUpdate = ((MenuItem)this.Template.FindName("MenuItemVersionUpdate", this));
            // Version update appears only on the search page and only with admin rights: installed
            // builds check Util.IsAdministrator, non-installed builds check
            // Util.IsRunningAsAdministrator.
            bool visibility = GridSearch.Visibility == Visibility.Visible && ((Config.HasInstalledExe && Util.IsAdministrator()) || (!Config.HasInstalledExe && Util.IsRunningAsAdministrator()));
            itemVersionUpdate.Visibility = visibility ? Visibility.Visible : Visibility.Collapsed;

            // Reset ui to initial state when back to home.
            if (ButtonSearchClose.Visibility == Visibility.Visible && GridSearch.Visibility == Visibility.Visible)
            {
                ButtonSearchClose.Visibility = Visibility.Collapsed;
                TextBoxSearch.Visibility = Visibility.Collapsed;
                ButtonSearch.Visibility = Visibility.Visible;
                ButtonRefresh.Visibility = Visibility.Visible;
                TextBoxSearch.Text = string.Empty;
                // Rebinding to the full HostList drops any filtered list left from
                // TextBoxSearch_TextChanged.
                this.HostListGrid.ItemsSource = _manager.HostList;
            }

            // On the first visit the tutorial is shown instead: the setting is saved as false
            // first, then GridSearch is collapsed, which raises this handler again with the page
            // hidden, hiding the menu items and skipping this branch.
            if (GridSearch.Visibility == Visibility.Visible && Settings.Default.IsFirstTimeSearch)
            {
                GridSearchTutorial.Visibility = Visibility.Visible;
                Settings.Default.IsFirstTimeSearch = false;
                Settings.Default.Save();
                GridSearch.Visibility = Visibility.Collapsed;
            }
        }

        private void ButtonSearchDevice_Click(object sender, RoutedEventArgs e)
        {
            // Bonjour is stopped and the screen resolution is computed before StartSocketClient.
            _manager.StopBonjour();
            // Discovery is stopped and the screen resolution computed before connecting; the host
            // comes from the clicked row's DataContext.
            Util.CalculateScreenResolution();
            Host host = (Host)((Button)sender).DataContext;
            WebRtc.NET.Utils.Log.srvlog.Info("Host IP: " + host.IPv4);
            // Connects to the discovered host's own port with false as the third argument, where
            // the pairing-code path passes Config.hostPort and true.
            _manager.StartSocketClient(host.IPv4, host.Port, false);
        }

        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            _manager.RefreshBonjour();
        }

        private void ButtonRefresh_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A plain click still raises Click and refreshes discovery; only holding the button
            // for the full timer interval opens the MiracastDialog.
            _miraTimer.Start();
        }

        private void ButtonRefresh_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _miraTimer.Stop();
        }

        private void ButtonSearch_Click(object sender, RoutedEventArgs e)
        {
            // Search mode swaps the search and refresh buttons for the text box and its close
            // button; ButtonSearchClose_Click and GridSearch_IsVisibleChanged undo this.
            ButtonSearchClose.Visibility = Visibility.Visible;
            TextBoxSearch.Visibility = Visibility.Visible;
            ButtonSearch.Visibility = Visibility.Collapsed;
            ButtonRefresh.Visibility = Visibility.Collapsed;
        }

        private void ButtonSearchClose_Click(object sender, RoutedEventArgs e)
        {
            ButtonSearchClose.Visibility = Visibility.Collapsed;
            TextBoxSearch.Visibility = Visibility.Collapsed;
            ButtonSearch.Visibility = Visibility.Visible;
            ButtonRefresh.Visibility = Visibility.Visible;
            TextBoxSearch.Text = string.Empty;
            // Restores the unfiltered HostList as the list source after clearing the query.
            this.HostListGrid.ItemsSource = _manager.HostList;
        }

        private void TextBoxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Case-insensitive substring match against the merged name and pairing code text; an
            // empty query matches every host because IndexOf of an empty string returns 0. The
            // result is a snapshot, so hosts discovered later appear only after the text changes
            // again or search closes.
            List<Host> list = _manager.HostList.Where(host => { return Util.MergeNameAndParingCode(host.Name, host.IPv4).IndexOf(this.TextBoxSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0; }).ToList();
            this.HostListGrid.ItemsSource = list;
        }

        private void TextBlockConnectRecord_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _manager.ShowRecordDialog();
        }

        private async void ImageLogUpload_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first tap starts the window timer; the seventh tap before it fires starts the
            // upload. Six taps followed by a pause longer than the interval reset the count, and
            // the next tap starts over.
            if (_logUploadCounter == 0)
            {
                _logUploadTimer.Start();
            }

            if (++_logUploadCounter == 7)
            {
                _logUploadTimer.Stop();
                _logUploadCounter = 0;

                // LogUploadEnable is cleared for the duration so more taps cannot start a second
                // upload; it is restored afterward even when the privacy dialog is declined and
                // nothing is uploaded.
                if(_manager.LogUploadEnable)
                {
                    _manager.LogUploadEnable = false;
                    if (!Config.PRIVACY_POLICY_AGREED)
                    {
                        // Before the first upload the bundled privacy policy is shown; only a true
                        // DialogResult records consent and uploads.
                        string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Library", "License", "privacyPolicy_en.html");
                        View.Consents dialog = new View.Consents("Privacy & Policy", filePath, false, true, false);
                        if (dialog.ShowDialog() == true)
                        {
                            Log.srvlog.Info("Privacy DialogResult true");
                            ConsentsManager cManager = new ConsentsManager();
                            cManager.SetPrivacyAgree(true);
                            await LogUpload.StartUpload();
                        }
                    }
                    else
                    {
                        await LogUpload.StartUpload();
                    }

                    _manager.LogUploadEnable = true;
                }
            }
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Input is rejected unless its first character is an ASCII letter or digit: typing "A"
            // or "7" passes, "-" or a space is blocked.
            e.Handled = !Regex.IsMatch(e.Text, "^[a-zA-Z0-9]");
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes without Unicode text are left alone; a text paste is cancelled unless the
            // text starts with an ASCII letter or digit.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                return;
            }

            if (!Regex.IsMatch(e.SourceDataObject.GetData(DataFormats.UnicodeText) as string, "^[a-zA-Z0-9]"))
            {
                e.CancelCommand();
            }
        }

        private void TextBoxParingCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            // The connect button is enabled only when the text fills MaxLength and begins with one
            // letter, seven digits and one letter; with a MaxLength of 9, "A1234567B" enables it
            // and "A123456B" does not.
            bool isEnabled = ((textBox.Text.Length == textBox.MaxLength) && System.Text.RegularExpressions.Regex.IsMatch(textBox.Text, "^[a-zA-Z]{1}[0-9]{7}[a-zA-Z]{1}"));
            ButtonParingCodeConnect.IsEnabled = isEnabled;
            // Typing closes the drop-down and clears any selected history entry so the typed text
            // is not replaced by it.
            ParingCodeComboBox.IsDropDownOpen = false;
            if (ParingCodeComboBox.SelectedItem != null)
                ParingCodeComboBox.SelectedItem = null;
        }

        /// <summary>
        /// Opening the drop-down on mouse down and on focus shows saved codes without a click on
        /// the arrow.
        /// </summary>
        private void ComboBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            (sender as ComboBox).IsDropDownOpen = true;
        }

        private void ComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as ComboBox).IsDropDownOpen = true;
        }

        private void ButtonParingCodeConnect_Click(object sender, RoutedEventArgs e)
        {
            // The code is decoded with Util.ShortCodeToLong and the text form of the result must
            // parse as an IP address; on success discovery stops and the client connects to
            // Config.hostPort, otherwise a connect-fail dialog is shown.
            if (System.Net.IPAddress.TryParse(Util.ShortCodeToLong(ParingCodeComboBox.Text).ToString(), out System.Net.IPAddress ipAddress))
            {
                _manager.StopBonjour();
                Util.CalculateScreenResolution();
                _manager.StartSocketClient(ipAddress.ToString(), Config.hostPort, true);
            }
            else
            {
                DialogManager.Register(new View.Dialog(Properties.Resources.Dialog_ConnectFail_Title, Properties.Resources.Dialog_ConnectFail_Title_Description, "OK", false), DialogManager.Type.Others);
                DialogManager.Dialog.ShowDialog();
            }
        }

        private void PART_EditableTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter connects only when the code is complete, reusing the click handler so both
            // paths behave the same.
            if (e.Key == Key.Return && ButtonParingCodeConnect.IsEnabled)
            {
                ButtonParingCodeConnect_Click(ButtonParingCodeConnect, new RoutedEventArgs());
            }
        }

        private void GridService_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (GridService.Visibility == Visibility.Visible)
            {
                // Onboarding is shown when the stored HomeOnboardingVersion is lower than
                // Config.HomeOnboardingNewestVersion: stored "1.0" against newest "1.1" compares
                // below zero, so the tutorial shows once and "1.1" is saved; collapsing
                // GridService re-raises this handler, which then does nothing.
                Version newestVersion = new Version(Config.HomeOnboardingNewestVersion);
                Version v = new Version(Settings.Default.HomeOnboardingVersion);
                if (v.CompareTo(newestVersion) < 0)
                {
                    GridServiceTutorial.Visibility = Visibility.Visible;
                    Settings.Default.HomeOnboardingVersion = Config.HomeOnboardingNewestVersion;
                    Settings.Default.Save();
                    GridService.Visibility = Visibility.Collapsed;
                    Log.srvlog.Info($"[GridService_IsVisibleChanged] save HomeOnboardingVersion: {Settings.Default.HomeOnboardingVersion}");
                }
            }
        }

        private void ButtonControl_Click(object sender, RoutedEventArgs e)
        {
            GridService.Visibility = Visibility.Collapsed;
            // Same branching as ShowGridControl: the controller goes to the main control page,
            // anyone else to the request page.
            if (_manager.IsController)
            {
                GridControlMain.Visibility = Visibility.Visible;
            }
            else
            {
                GridControlRequest.Visibility = Visibility.Visible;
            }
        }

        private void ButtonPicture_Click(object sender, RoutedEventArgs e)
        {
            _manager.StartService(ServiceMode.Image);
        }

        private void ButtonVideo_Click(object sender, RoutedEventArgs e)
        {
            _manager.StartService(ServiceMode.Video);
        }

        private async void ButtonMirror_Click(object sender, RoutedEventArgs e)
        {
            var isSelectWindow = false;
            if (ButtonMirror.IsChecked == true)
            {
                // Any running service is stopped first; then the Idd is disabled on the UI thread
                // before the window-event hook is installed.
                _manager.StopService(true);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Util.EnableIdd(false);
                }));

                // Storing the delegate in Util.ProcDelegate keeps it referenced while native code
                // holds the callback; a delegate referenced only by native code could be garbage
                // collected.
                Util.ProcDelegate = new Util.WinEventDelegate(_manager.WinEventProcCallback);
                _manager.WinEventHook = Util.SetWinEventHook(
                    EVENT_SYSTEM_MINIMIZESTART,
                    EVENT_OBJECT_HIDE,
                    IntPtr.Zero,
                    Util.ProcDelegate,
                    0,
                    0,
                    WINEVENT_SKIPOWNPROCESS);

                // This subscription and the hook above are both removed in ButtonMirror_Unchecked.
                SystemEvents.DisplaySettingsChanged += _manager.UpdateMonitorList;

                try
                {
                    // Locked while the picker is open so the mirror and service toggles ignore
                    // clicks until a result arrives.
                    IsServiceLocked = true;
                    isSelectWindow = await _manager.StartCreatePickerAsync();

                    // With IsSpecifiedWindow set to true just before it, the condition below
                    // reduces to isSelectWindow: mirroring starts only when the picker reports a
                    // selection.
                    _manager.IsSpecifiedWindow = true;

                    if (_manager.IsSpecifiedWindow && isSelectWindow || !_manager.IsSpecifiedWindow)
                    {
                        Util.CalculateScreenResolution();
                        _manager.StartService(ServiceMode.Mirror);
                    }
                    else
                    {
                        Log.srvlog.Info("[ButtonMirror_Click] Picker canceled or failed. Restoring states.");
                        // Setting IsChecked to false raises ButtonMirror_Unchecked, which removes
                        // the hook and the display-settings subscription added above; the catch
                        // block relies on the same path.
                        ButtonMirror.IsChecked = false;
                        IsServiceLocked = false;
                        _manager.StopCapturePickerItem();
                    }
                }
                catch (Exception ex)
                {
                    Log.srvlog.Error($"[ButtonMirror_Click] Exception occurred during picker process: {ex.ToString()}");
                    ButtonMirror.IsChecked = false;
                    IsServiceLocked = false;
                    _manager.StopCapturePickerItem();
                }
            }
            else
            {
                // When an allowlist session is active and the capture target is not a single
                // window, the display affinity of every allowlisted executable is reset before the
                // service stops; that call is not awaited.
                if (Settings.Default.AllowListSessionActive && !_manager.CaptureItem.IsWindow && _manager.AllowlistedExePaths.Count > 0)
                {
                    Picker.ResetAllowlistDisplayAffinityAsync(
                        _manager.AllowlistedExePaths.Select(ae => ae.ExecutablePath).ToList()
                    );
                }

                _manager.StopService(false);
            }
        }

        private void ButtonCamera_Click(object sender, RoutedEventArgs e)
        {
            IsServiceLocked = true;
            _manager.StartService(ServiceMode.Camera);
        }

        private void ButtonReceive_Click(object sender, RoutedEventArgs e)
        {
            IsServiceLocked = true;
            _manager.StartService(ServiceMode.Display);

        }

        private void ButtonMirror_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // While locked, mouse downs on the mirror toggle are swallowed so its checked state
            // cannot change.
            if(IsServiceLocked)
            {
                e.Handled = true;
            }
        }

        private void ButtonMirror_Unchecked(object sender, RoutedEventArgs e)
        {
            // stop monitoring window events
            Util.UnhookWinEvent(_manager.WinEventHook);
            // Undoes the hook and subscription made in ButtonMirror_Click; this runs on every
            // uncheck, including the picker-cancel and exception paths.
            SystemEvents.DisplaySettingsChanged -= _manager.UpdateMonitorList;
            // reset specified window state (avoid porblem occurred when restart service)
            if (_manager.CaptureItem.Handle != IntPtr.Zero)
            {
                // Clears the chosen window so the next mirror start does not reuse the previous
                // target.
                _manager.CaptureItem.Handle = IntPtr.Zero;
                _manager.CaptureItem.Name = null;
            }
        }

        private void ButtonService_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A checked service toggle cannot be unchecked by clicking, and no service toggle
            // reacts at all while locked.
            if (((ToggleButton)sender).IsChecked == true || IsServiceLocked)
            {
                e.Handled = true;
            }
        }

        private void ButtonDisconnect_Click(object sender, RoutedEventArgs e)
        {
            // Disconnect happens only after the user confirms; the UI then returns to the search
            // page.
            View.Dialog dialog = new View.Dialog(Properties.Resources.Dialog_Disconnect_Title, Properties.Resources.Dialog_Disconnect_Description, Properties.Resources.Dialog_OK, Properties.Resources.Dialog_Cancel, false);
            DialogManager.Register(dialog, DialogManager.Type.Others);
            dialog.ShowDialog();
            if (dialog.DialogResult == true)
            {
                _manager.Disconnect();
                this.SetGridSearchVisible();
            }
        }

        private void ButtonFavorite_Click(object sender, RoutedEventArgs e)
        {
            //  Click Favorite button to save/delete Host object to/from Settings.
            Host host = ComboBoxDevices.SelectedItem as Host;
            if (host != null)
            {
                // Favorites are matched by Uid, not by name or IP; the removal below drops every
                // entry carrying that Uid.
                Host fav = Settings.Default.FavoriteDeviceList.FirstOrDefault((h) => { return h.Uid == host.Uid; });
                List<Host> settings = Settings.Default.FavoriteDeviceList;

                if (fav != null)
                {
                    Log.srvlog.Info($"[ButtonFavorite_Click] Host exists, Name: {fav.Name} IPv4: {fav.IPv4} Uid: {fav.Uid} IsFavorite: {fav.IsFavorite}");
                    settings.RemoveAll(d => d.Uid == host.Uid);
                    Settings.Default.FavoriteDeviceList = settings;
                    Settings.Default.Save();
                    new View.Toast(Properties.Resources.Toast_Remove_Favorite).Show();
                    host.IsFavorite = false;
                }
                else
                {
                    Log.srvlog.Info($"[ButtonFavorite_Click] Host does not exist");
                    host.IsFavorite = true;
                    // The oldest entry is dropped only when more than 20 are stored before the
                    // add, so the list settles at 21: with 20, nothing is removed and the count
                    // becomes 21; with 21, index 0 goes and the new one is appended.
                    if (settings.Count > 20)
                    {
                        settings.RemoveAt(0);
                    }
                    // A copy holding Name, IPv4, Uid and the favorite flag is stored, not the live
                    // Host object.
                    Host h = new Host { Name = host.Name, IPv4 = host.IPv4, IsFavorite = true, Uid = host.Uid };
                    settings.Add(h);
                    Settings.Default.FavoriteDeviceList = settings;
                    Settings.Default.Save();
                    new View.Toast(Properties.Resources.Toast_Add_Favorite).Show();
                }
                Log.srvlog.Info($"[ButtonFavorite_Click] Host Status Name: {host.Name}, IPv4: {host.IPv4}, Uid: {host.Uid}, IsFavorite: {host.IsFavorite}");
            }
        }

        public void ControlRequestToMain()
        {
            GridControlRequest.Visibility = Visibility.Collapsed;
            GridControlMain.Visibility = Visibility.Visible;
        }

        private void ButtonRequestBack_Click(object sender, RoutedEventArgs e)
        {
            GridControlRequest.Visibility = Visibility.Collapsed;
            GridService.Visibility = Visibility.Visible;
        }

        private void ButtonRequest_Click(object sender, RoutedEventArgs e)
        {
            // If current controller turn "Do not disturb" on, then Control request should be blocked.
            if (_manager.DoNotDisturb)
            {
                DialogManager.Register(new View.Dialog(Properties.Resources.Dialog_Wait_Control_Title, Properties.Resources.Dialog_DoNotDisturb_Control_Description, "OK", false), DialogManager.Type.Others);
                DialogManager.Dialog.ShowDialog();
                return;
            }

            _manager.SendControlRequest();
        }

        private void GridControlMain_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Same first-visit pattern as the search page: the setting is saved before the page
            // collapses, so the tutorial shows only once.
            if (GridControlMain.Visibility == Visibility.Visible && Settings.Default.IsFirstTimeControl)
            {
                GridControlMainTutorial.Visibility = Visibility.Visible;
                Settings.Default.IsFirstTimeControl = false;
                Settings.Default.Save();
                GridControlMain.Visibility = Visibility.Collapsed;
            }
        }

        public void ControlMainToRequest()
        {
            GridControlMain.Visibility = Visibility.Collapsed;
            GridControlRequest.Visibility = Visibility.Visible;
        }

        private void ButtonControlMainBack_Click(object sender, RoutedEventArgs e)
        {
            GridControlMain.Visibility = Visibility.Collapsed;
            GridService.Visibility = Visibility.Visible;
        }



        private void ButtonSingleScreen_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // An already-checked radio button swallows the click so it stays checked, but the
            // refresh mode below is still sent.
            if((sender as RadioButton).IsChecked == true)
            {
                e.Handled = true;
            }

            // The mode depends on how many mirror controls are visible: none sends empty IP, name
            // and Uid, exactly one sends that device's values, two or more open the floating
            // dialog, and a false result swallows the click so the selection does not change.
            var controlList = _manager.ControlMirrorList.Where(x => x.Visible == true);
            switch (controlList.Count())
            {
                case 0:
                    _manager.SendHostRefreshMode(_manager.SupportMode, "", "", "");
                    break;
                case 1:
                    ControlDeviceInfo control = controlList.First();
                    _manager.SendHostRefreshMode(_manager.SupportMode, control.IP, control.Name, control.Uid);
                    break;
                default:
                    if (!_manager.ShowFloatingDialog())
                    {
                        e.Handled = true;
                    }
                    break;

            }
        }

        private void ButtonSegmentation_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as RadioButton).IsChecked == true)
            {
                e.Handled = true;
            }
            // Split mode is always sent, even when this button was already checked.
            _manager.SendHostRefreshMode("split", "", "", "");
        }

        private void ButtonClientRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Determine which client trigger this event.
            ToggleButton button = (ToggleButton)sender;

            // Send corresponding clientRefresh.
            if (button.DataContext is ControlDeviceInfo)
            {
                // Only device rows send a client refresh; a sender with any other DataContext is
                // ignored.
                _manager.SendClientRefresh((ControlDeviceInfo)button.DataContext);
            }
        }

        private void ButtonMore_Click(object sender, RoutedEventArgs e)
        {
            ControlDeviceInfo info = (sender as Button).DataContext as ControlDeviceInfo;
            View.ControlMoreDialog controlMoreDialog = new View.ControlMoreDialog(info.Name, info.IsHost, info.Status, info.IsRemoteUser);
            DialogManager.Register(controlMoreDialog, DialogManager.Type.Others);
            DialogManager.Dialog.ShowDialog();
            // Host transfer needs a second confirmation and switches to the request page before
            // transferring; Disconnect sends a command targeting that device by IP, name and Uid;
            // any other result does nothing.
            switch (controlMoreDialog.PopResult)
            {
                case View.ControlMoreDialog.Result.HostTransfer:
                    View.Dialog dialog = new View.Dialog(Properties.Resources.Dialog_Abandon_Title, Properties.Resources.Dialog_Abandon_Description, Properties.Resources.Dialog_OK, Properties.Resources.Dialog_Cancel, false);
                    DialogManager.Register(dialog, DialogManager.Type.Others);
                    DialogManager.Dialog.ShowDialog();
                    if (dialog.DialogResult == true)
                    {
                        GridControlRequest.Visibility = Visibility.Visible;
                        GridControlMain.Visibility = Visibility.Collapsed;
                        _manager.ControlTransfer(info);
                    }
                    break;
                case View.ControlMoreDialog.Result.Disconnect:
                    JsonFactory jsonFactory = new JsonFactory();
                    string msg = jsonFactory.GetDisconnectByIpNameJson(info.IP, info.Name, info.Uid);
                    _manager.SendCommend(msg);
                    break;
                default:
                    break;
            }
        }

        private void ButtonAdvance_Click(object sender, RoutedEventArgs e)
        {

            // The advance page is blocked with a dialog when AMS is disabled or the user is
            // restricted; the AMS check runs first, so a restricted user with AMS off sees the AMS
            // message.
            if (!_manager.AmsEnabled)
            {
                DialogManager.Register(new View.Dialog(Properties.Resources.Dialog_Ams_Disable_Title, Properties.Resources.Dialog_Ams_Disable_Description, "OK", false), DialogManager.Type.Others);
                DialogManager.Dialog.ShowDialog();
                return;
            }

            if (_manager.IsRestrictedUser)
            {
                DialogManager.Register(new View.Dialog(Properties.Resources.Dialog_Ams_Disable_Title,
                                                       Properties.Resources.Dialog_Ams_Restricted_Description,
                                                       "OK", false), DialogManager.Type.Others);
                DialogManager.Dialog.ShowDialog();
                return;
            }

            GridControlMain.Visibility = Visibility.Collapsed;
            GridControlAdvance.Visibility = Visibility.Visible;
        }

        private void ButtonDoNotDisturb_Click(object sender, RoutedEventArgs e)
        {
            bool? isChecked = (sender as ToggleButton).IsChecked;
            // The toggle's state after the click is sent as the do-not-disturb flag.
            var msgJson = new JsonFactory().GetDoNotDisturbJson(isChecked.Value);
            _manager.SendCommend(msgJson);
        }

        private void ButtonClearAnnotation_Click(object sender, RoutedEventArgs e)
        {
            View.Dialog dialog = new View.Dialog(Properties.Resources.Dialog_ClearAnnotation_Title, Properties.Resources.Dialog_ClearAnnotation_Description, Properties.Resources.Dialog_OK, Properties.Resources.Dialog_Cancel, false);
            DialogManager.Register(dialog, DialogManager.Type.Others);
            dialog.ShowDialog();
            if (dialog.DialogResult == true)
            {
                var msgJson = new JsonFactory().GetClearAllAnnotationJson();
                _manager.SendCommend(msgJson);
            }
        }

        private void ButtonDisconnectAll_Click(object sender, RoutedEventArgs e)
        {
            View.Dialog dialog = new View.Dialog(Properties.Resources.Dialog_DisconnectAll_Title, Properties.Resources.Dialog_Disconnect_Description, Properties.Resources.Dialog_OK, Properties.Resources.Dialog_Cancel, false);
            DialogManager.Register(dialog, DialogManager.Type.Others);
            dialog.ShowDialog();
            if (dialog.DialogResult == true)
            {
                var msgJson = new JsonFactory().GetDisconnectAllJson();
                _manager.SendCommend(msgJson);
            }
        }

        private void ComboBoxDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reconnects only while the service page is visible and the list is not empty;
            // selection changes made by SetGridServiceVisible happen while the page is hidden and
            // so do not reconnect.
            if (ComboBoxDevices.Items.Count > 0 && GridService.Visibility == Visibility.Visible)
            {
                Host host = ComboBoxDevices.SelectedItem as Host;
                // ControlDevice setting ComboBoxDevices SelectedValue, reconnect to corresponding host.
                _manager.Reconnect(host.IPv4, host.Port);
            }
        }

        private void ButtonTutorial_Click(object sender, RoutedEventArgs e)
        {
            if (GridControlMain.Visibility == Visibility.Visible)
            {
                GridControlMainTutorial.Visibility = Visibility.Visible;
                GridControlMain.Visibility = Visibility.Collapsed;
            }
        }

        private void ButtonControlAdvanceBack_Click(object sender, RoutedEventArgs e)
        {
            GridControlAdvance.Visibility = Visibility.Collapsed;
            GridControlMain.Visibility = Visibility.Visible;
        }

        private void ButtonMirrorConfirm_Click(object sender, RoutedEventArgs e)
        {
            // The mirror-confirm and connect-window states are always sent as a pair, so clicking
            // either toggle sends both current values.
            _manager.SendHostRefresh(ButtonMirrorConfirm.IsChecked.Value, ButtonConnectWindow.IsChecked.Value);

        }

        private void ButtonSynchronizeEnabled_Click(object sender, RoutedEventArgs e)
        {
            _manager.SendCommend(new JsonFactory().GetSynchronizeJson(ButtonSynchronizeEnabled.IsChecked.Value));
        }

        private void ButtonConnectWindow_Click(object sender, RoutedEventArgs e)
        {
            _manager.SendHostRefresh(ButtonMirrorConfirm.IsChecked.Value, ButtonConnectWindow.IsChecked.Value);
        }

        private void ButtonAbandon_Click(object sender, RoutedEventArgs e)
        {
            GridService.Visibility = Visibility.Visible;
            GridControlAdvance.Visibility = Visibility.Collapsed;
            _manager.ControlAbandon();
        }

        private void ButtonDisplaySwitch_Click(object sender, RoutedEventArgs e)
        {
            // Determine which client trigger this event.
            ToggleButton button = (ToggleButton)sender;

            // Send corresponding clientRefresh.
            if (button.DataContext is ControlDeviceInfo)
            {
                _manager.SendClientRefresh((ControlDeviceInfo)button.DataContext);
            }
        }

        private void ButtonSetForeground_Click(object sender, RoutedEventArgs e)
        {
            // Sends the same pair as the mirror toggles with true as the third value, as one host
            // refresh command.
            _manager.SendCommend(new JsonFactory().GetHostRefreshJson(ButtonMirrorConfirm.IsChecked.Value, ButtonConnectWindow.IsChecked.Value, true));
        }

        private void ButtonNetworkTestingBack_Click(object sender, RoutedEventArgs e)
        {
            GridNetworkTestSearch.Visibility = Visibility.Collapsed;
            GridSearch.Visibility = Visibility.Visible;
        }

        private void TextBoxTestIp_TextChanged(object sender, TextChangedEventArgs e)
        {
            string textInputIP = TextBoxTestIp.Text;

            // An empty box disables the test button without running the pattern.
            if (textInputIP.Equals(""))
            {
                ButtonStartTest.IsEnabled = false;
            }
            else
            {
                string ipPattern = @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";

                if (Regex.IsMatch(textInputIP, ipPattern))
                {
                    ButtonStartTest.IsEnabled = true;
                }
                else
                {
                    ButtonStartTest.IsEnabled = false;
                }
            }
        }

        private void ButtonSearchTest_Click(object sender, RoutedEventArgs e)
        {
            Host host = (Host)((Button)sender).DataContext;
            // Picking a discovered host fills the IP box, which runs the validation in
            // TextBoxTestIp_TextChanged.
            TextBoxTestIp.Text = host.IPv4;
        }

        private async void ButtonStartTest_Click(object sender, RoutedEventArgs e)
        {
            // Stop & close udp broadcast & bonjour
            _manager.UdpBroadcastStop();
            _manager.StopBonjour();

            // Disabled during the await so repeated clicks cannot start overlapping searches;
            // every result branch re-enables it.
            ButtonStartTest.IsEnabled = false;
            NetworkTestSearchResult result = await _manager.SearchForNetworkTest(TextBoxTestIp.Text);

            switch(result)
            {
                case NetworkTestSearchResult.Success:
                    {
                        // Success opens the test page at the ping stage; ShowDownloadTest and
                        // ShowScanPortTest advance the stages, and ShowTestResult shows all three.
                        GridNetworkTestSearch.Visibility = Visibility.Collapsed;
                        GridNetworkTest.Visibility = Visibility.Visible;
                        StackPanelProgress.Visibility = Visibility.Visible;

                        StackPanelPing.Visibility = Visibility.Visible;
                        StackPanelDownload.Visibility = Visibility.Collapsed;
                        StackPanelScanPorts.Visibility = Visibility.Collapsed;

                        TestBorder1.Visibility = Visibility.Collapsed;
                        TestBorder2.Visibility = Visibility.Collapsed;

                        ButtonStopTest.Visibility = Visibility.Visible;
                        ButtonRestartTest.Visibility = Visibility.Collapsed;
                        ButtonNetworkTestResultBack.Visibility = Visibility.Collapsed;

                        ButtonStartTest.IsEnabled = true;

                        TextBlockTestTitle.Text = Properties.Resources.Test_TestingTheNetwork;
                    }
                    break;
                case NetworkTestSearchResult.Fail:
                    DialogManager.Register(new View.Dialog("", Properties.Resources.Test_ConnectionFail, "OK", false), DialogManager.Type.Others);
                    DialogManager.Dialog.ShowDialog();
                    ButtonStartTest.IsEnabled = true;
                    break;
                case NetworkTestSearchResult.Timeout:
                    DialogManager.Register(new View.Dialog("", Properties.Resources.Test_SupportFunction, "OK", false), DialogManager.Type.Others);
                    DialogManager.Dialog.ShowDialog();
                    ButtonStartTest.IsEnabled = true;
                    break;
            }
        }

        private async void ButtonStopTest_Click(object sender, RoutedEventArgs e)
        {
            // The UI returns to the search page only after the stop request completes.
            await _manager.StopNetworkTest(TextBoxTestIp.Text);

            GridNetworkTest.Visibility = Visibility.Collapsed;
            GridNetworkTestSearch.Visibility = Visibility.Visible;
        }

        public void ShowDownloadTest()
        {
            // Stages run ping, then download, then scan ports; each call hides the previous panel
            // and shows the next.
            StackPanelPing.Visibility = Visibility.Collapsed;
            StackPanelDownload.Visibility = Visibility.Visible;
        }

        public void ShowScanPortTest()
        {
            StackPanelDownload.Visibility = Visibility.Collapsed;
            StackPanelScanPorts.Visibility = Visibility.Visible;
        }

        public void ShowTestResult()
        {
            // The result view hides the progress panel and shows all three stage panels at once,
            // with their dividers.
            StackPanelProgress.Visibility = Visibility.Collapsed;

            StackPanelPing.Visibility = Visibility.Visible;
            StackPanelDownload.Visibility = Visibility.Visible;
            StackPanelScanPorts.Visibility = Visibility.Visible;

            TestBorder1.Visibility = Visibility.Visible;
            TestBorder2.Visibility = Visibility.Visible;

            ButtonStopTest.Visibility = Visibility.Collapsed;
            ButtonRestartTest.Visibility = Visibility.Visible;
            ButtonNetworkTestResultBack.Visibility = Visibility.Visible;

            TextBlockTestTitle.Text = Properties.Resources.Test_NetworkTestResult;
        }

        private void ButtonNetworkTestResultBack_Click(object sender, RoutedEventArgs e)
        {
            GridNetworkTest.Visibility = Visibility.Collapsed;
            GridNetworkTestSearch.Visibility = Visibility.Visible;
        }

        private void ButtonByom_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when the permission check fails; an inactive session is started
            // through the manager, while an active one just opens the BYOM page.
            if(_manager.CheckPermissions()==false)
                return; // Prevent "invalid window handle" exception

            if (_manager.ByomItem.IsActive == false)
            {
                _manager.StartByomManager();
            }
            else
            {
                GridByom.Visibility = Visibility.Visible;
                GridService.Visibility = Visibility.Collapsed;
            }
        }

        private void ButtonByomBack_Click(object sender, RoutedEventArgs e)
        {
            GridByom.Visibility = Visibility.Collapsed;
            GridService.Visibility = Visibility.Visible;

            // Leaving the page ends the session only when both camera and microphone are off;
            // otherwise it stays active, and the next button press goes straight back to the page.
            if (!_manager.ByomItem.IsCameraOn && !_manager.ByomItem.IsAudioOn)
            {
                string msgJson = new JsonFactory().GetByomStopJson();
                _manager.SendCommend(msgJson);
                _manager.ByomItem.IsActive = false;
            }
        }

        private void ToggleButtonByomCamera_Click(object sender, RoutedEventArgs e)
        {
            // The toggle stays disabled until its timer fires after Config.ByomEnableTimeout
            // seconds or StopByomCameraEnableTimer runs; an earlier timer is stopped and replaced
            // so only one is pending.
            ToggleButtonByomCamera.IsEnabled = false;

            if (_byomCameraEnableTimer != null)
            {
                _byomCameraEnableTimer.Stop();
                _byomCameraEnableTimer = null;
            }

            _byomCameraEnableTimer = new DispatcherTimer();
            _byomCameraEnableTimer.Interval = TimeSpan.FromSeconds(Config.ByomEnableTimeout);
            _byomCameraEnableTimer.Tick += (s, args) =>
            {
                _byomCameraEnableTimer.Stop();
                _byomCameraEnableTimer = null;

                // On timeout the toggle is re-enabled only if the camera has not reported itself
                // enabled; otherwise it waits for StopByomCameraEnableTimer.
                if (!_manager.ByomItem.IsCameraEnable)
                {
                    ToggleButtonByomCamera.IsEnabled = true;
                }
            };
            _byomCameraEnableTimer.Start();

            // The checked state after the click decides between refreshing and disabling the
            // camera source.
            if (ToggleButtonByomCamera.IsChecked.Value)
            {
                _manager.RefreshByomManager(ByomManager.ByomSourceType.Camera);
            }
            else
            {
                _manager.DisableByomManager(ByomManager.ByomSourceType.Camera);
            }
        }

        private void ToggleButtonByomMic_Click(object sender, RoutedEventArgs e)
        {
            // Same disable-and-timeout pattern as the camera toggle, keyed on IsAudioEnable.
            ToggleButtonByomMic.IsEnabled = false;

            if (_byomMicEnableTimer != null)
            {
                _byomMicEnableTimer.Stop();
                _byomMicEnableTimer = null;
            }

            _byomMicEnableTimer = new DispatcherTimer();
            _byomMicEnableTimer.Interval = TimeSpan.FromSeconds(Config.ByomEnableTimeout);
            _byomMicEnableTimer.Tick += (s, args) =>
            {
                _byomMicEnableTimer.Stop();
                _byomMicEnableTimer = null;

                if (!_manager.ByomItem.IsAudioEnable)
                {
                    ToggleButtonByomMic.IsEnabled = true;
                }
            };
            _byomMicEnableTimer.Start();

            if (ToggleButtonByomMic.IsChecked.Value)
            {
                _manager.RefreshByomManager(ByomManager.ByomSourceType.Microphone);
            }
            else
            {
                _manager.DisableByomManager(ByomManager.ByomSourceType.Microphone);
            }
        }

        public void StopByomCameraEnableTimer()
        {
            // Lets other code end the wait early: any pending timer is dropped and the toggle
            // re-enabled at once.
            if (_byomCameraEnableTimer != null)
            {
                _byomCameraEnableTimer.Stop();
                _byomCameraEnableTimer = null;
            }
            ToggleButtonByomCamera.IsEnabled = true;
        }

        public void StopByomMicEnableTimer()
        {
            if (_byomMicEnableTimer != null)
            {
                _byomMicEnableTimer.Stop();
                _byomMicEnableTimer = null;
            }

            ToggleButtonByomMic.IsEnabled = true;
        }

        private void GridByom_IsVisbleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Keeps ByomItem.IsVisible in step with the BYOM page's visibility.
            _manager.ByomItem.IsVisible = GridByom.Visibility == Visibility.Visible ? true : false;
        }

        private void ButtonFileShare_Click(object sender, RoutedEventArgs e)
        {
            GridFileShare.Visibility = Visibility.Visible;
            GridService.Visibility = Visibility.Collapsed;
        }

        private void ButtonFileShareBack_Click(object sender, RoutedEventArgs e)
        {
            GridFileShare.Visibility = Visibility.Collapsed;
            GridService.Visibility = Visibility.Visible;
        }

        private void UpdateCanDownload()
        {
            if (_manager == null || _manager.FileSharingList == null)
            {
                return;
            }
            // CanDownload is true when at least one item is selected; an empty list yields false.
            _manager.CanDownload = _manager.FileSharingList.Any(f => f.IsSelected);
            UpdateSelectAllToggleState();
        }

        public void UpdateSelectAllToggleState()
        {
            if (_manager == null || _manager.FileSharingList == null)
            {
                return;
            }
            // An empty list gives allSelected false, so the toggle is unchecked and shows the
            // select-all label.
            var hasItems = _manager.FileSharingList.Any();
            var allSelected = hasItems && _manager.FileSharingList.All(f => f.IsSelected);
            ToggleButtonFileShareSelectAll.IsChecked = allSelected;
            ToggleButtonFileShareSelectAll.Content = allSelected ? Properties.Resources.FileShare_CancelSelectAll
                                                                 : Properties.Resources.FileShare_SelectAll;
        }

        private void ToggleButtonFileShareSelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (_manager == null || _manager.FileSharingList == null)
            {
                return;
            }
            // The toggle state after the click is applied to every item, then download
            // availability and the toggle label are recomputed.
            var select = ToggleButtonFileShareSelectAll.IsChecked == true;
            foreach (var item in _manager.FileSharingList)
            {
                item.IsSelected = select;
            }
            UpdateCanDownload();
        }

        private void CancelDownload(FileSharingInfo item)
        {
            // CancelAsync is called only for an active transfer; the item state is reset either
            // way so it shows as canceled at once.
            if (item.WebClient != null && item.IsInProgress)
            {
                try
                {
                    item.WebClient.CancelAsync();
                }
                catch (Exception ex)
                {
                    Log.srvlog.Error($"[CancelDownload] failed: {ex}");
                }
            }

            // The completion handler for a cancelled transfer later sets these fields again and
            // counts the item toward the batch.
            item.IsInProgress = false;
            item.DownloadProgress = 0;
            item.Status = DownloadStatus.Canceled;
            // Keep WebClient so async events can run and reset IsSelected
            item.IsSelected = false;
        }

        private void ButtonCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            var item = ((Button)sender).DataContext as FileSharingInfo;
            Log.srvlog.Debug($"ButtonCancelDownload_Click to CancelDownload {item.FileName}");
            CancelDownload(item);

            // update global download flag
            var anyInProgress = _manager.FileSharingList.Any(f => f.IsInProgress);
            // Once no item is in progress, the global downloading flag clears and CanDownload
            // follows the remaining selection.
            if (!anyInProgress)
            {
                _manager.IsDownloading = false;
                _manager.CanDownload = _manager.FileSharingList.Any(f => f.IsSelected);
            }
        }

        private void ButtonOpenDownloadedFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Config.DownloadDirectory,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[ButtonOpenDownloadedFolder_Click] failed: {ex}");
            }
        }

        private void ButtonDownload_Click(object sender, RoutedEventArgs e)
        {
            // While a batch runs, the download button acts as cancel-all.
            if (_manager.IsDownloading)
            {
                // Task for single item cancelling from ButtonCancelDownload_Click is still underway
                // Task for exiting FileShare page from FileShareBack_Click() is still underway
                CancelAllDownloads();
                return;
            }

            // Only items selected at this moment form the batch; later selection changes do not
            // alter its target count.
            var selectedList = _manager.FileSharingList.Where(f => f.IsSelected).ToList();
            _manager.IsDownloading = true;
            // Counters are reset before any download starts, because an item that fails at once
            // reports completion before this loop ends. A service cancel flag left by a cancel
            // with no batch running is cleared too.
            _cancelledByService = false;
            _currentDownloadSuccessCount = 0;
            _currentDownloadFailCount = 0;
            _currentDownloadCompletedCount = 0;

            foreach (var item in selectedList)
            {
                // Every item gets the same target count; the summary fires when the completed
                // counter reaches it.
                StartSingleDownload(item, selectedList.Count);
            }
        }

        private void CancelAllDownloads()
        {
            var inProgressList = _manager.FileSharingList.Where(f => f.IsInProgress).ToList();
            foreach (var item in inProgressList)
            {
                Log.srvlog.Debug($"CancelAllDownloads to CancelDownload {item.FileName}");
                CancelDownload(item);
                // Clearing item.WebClient does not stop the completion handler, which holds the
                // client itself and still runs, counts the item and disposes it.
                item.WebClient = null;
            }
            _manager.IsDownloading = false;
            _manager.CanDownload = _manager.FileSharingList.Any(f => f.IsSelected);
        }

        public void CancelAllDownloadsFromService()
        {
            // The flag is set before cancelling so the completions this causes skip the summary.
            _cancelledByService = true;
            CancelAllDownloads();
        }

        private void StartSingleDownload(FileSharingInfo item, int targetCount)
        {
            var url = item.Url;

            var localDir = Config.DownloadDirectory;
            // The download folder is created on demand before any path is checked.
            if (!Directory.Exists(localDir))
            {
                Directory.CreateDirectory(localDir);
            }

            var fileName = item.FileName;
            // FileName comes from the shared list. A name like "..\x" or an absolute path would
            // resolve outside the download folder. Such an item, like one without a URL, fails
            // without any network request but still counts toward the batch, so the summary can
            // still be reached.
            var localPath = Path.Combine(localDir, fileName);
            if (string.IsNullOrEmpty(url) || !IsPathInsideDirectory(localDir, localPath))
            {
                Log.srvlog.Error($"[StartSingleDownload] No URL, or file name resolves outside download directory: {item.FileName}");
                item.IsInProgress = false;
                item.Status = DownloadStatus.Failed;
                item.IsSelected = false;
                lock (_downloadCounterLock)
                {
                    _currentDownloadFailCount++;
                    _currentDownloadCompletedCount++;
                }
                HandleDownloadsCompletion(targetCount);
                return;
            }
            // Data is written to a .tmp file and renamed only on success, so a partial download
            // never sits under the final name.
            var tempPath = localPath + ".tmp";

            // One WebClient per item; it is stored on the item so CancelDownload can reach it.
            var wc = new WebClient();
            item.WebClient = wc;

            // The timeout measures idle time, not total time. Each tick compares now with the last
            // progress event, or with the start if no progress has arrived yet. With a
            // Config.FileDownloadTimeout of 60, a large file that reports progress every few
            // seconds never times out, while one that stalls for 60 seconds is cancelled.
            var startTimestamp = DateTime.Now;
            DateTime? lastProgressTimestamp = null;
            bool timeoutTriggered = false;

            DispatcherTimer timeoutTimer = new DispatcherTimer();
            timeoutTimer.Interval = TimeSpan.FromSeconds(1);
            timeoutTimer.Tick += (s, e) =>
            {
                // Idle time is measured from the last progress event, or from the start if none
                // has arrived yet.
                var lastProgress = lastProgressTimestamp ?? startTimestamp;
                if (DateTime.Now - lastProgress < TimeSpan.FromSeconds(Config.FileDownloadTimeout))
                {
                    return;
                }
                // Set before cancelling so the completion triggered by CancelAsync is counted as a
                // timeout failure, not a user cancel.
                timeoutTriggered = true;
                timeoutTimer.Stop();
                Log.srvlog.Error($"[StartSingleDownload] Download timeout for {item.FileName}");
                // CancelAsync is called only while the client is busy; the resulting completion
                // sees timeoutTriggered.
                if (wc.IsBusy)
                {
                    Log.srvlog.Debug($"[StartSingleDownload] timeoutTimer to CancelAsync {item.FileName}");
                    wc.CancelAsync();
                }
            };
            timeoutTimer.Start();

            // Marked in progress before the handlers and the download start, so
            // HandleDownloadsCompletion sees it as pending.
            item.IsInProgress = true;
            item.DownloadProgress = 0;
            item.Status = DownloadStatus.None;

            // Each progress event moves the idle reference forward and updates the shown
            // percentage.
            wc.DownloadProgressChanged += (s, e) =>
            {
                lastProgressTimestamp = DateTime.Now;
                item.DownloadProgress = e.ProgressPercentage;
            };

            wc.DownloadFileCompleted += (s, e) =>
            {
                // The timer is stopped first so it cannot fire after completion.
                timeoutTimer.Stop();
                item.IsInProgress = false;

                lock (_downloadCounterLock)
                {
                    // The timeout is checked before e.Cancelled because a timeout cancel also
                    // arrives as cancelled; this order counts it as a failure. A user cancel
                    // increments neither success nor failure.
                    if (timeoutTriggered)
                    {
                        Log.srvlog.Error($"[StartSingleDownload] Download failed (timeout) for {item.FileName}");
                        DeleteTempFile(tempPath);
                        item.Status = DownloadStatus.Failed;
                        item.DownloadProgress = 0;
                        _currentDownloadFailCount++;
                    }
                    else if (e.Cancelled)
                    {
                        Log.srvlog.Error($"[StartSingleDownload] Download canceled for {item.FileName}");
                        DeleteTempFile(tempPath);
                        item.Status = DownloadStatus.Canceled;
                        item.DownloadProgress = 0;
                    }
                    else if (e.Error != null)
                    {
                        Log.srvlog.Error($"[StartSingleDownload] Download failed for {item.FileName}: {e.Error}");
                        DeleteTempFile(tempPath);
                        item.Status = DownloadStatus.Failed;
                        _currentDownloadFailCount++;
                    }
                    else
                    {
                        var renameSucceeded = false;
                        try
                        {
                            // File.Move without an overwrite flag throws when the destination
                            // exists, so an earlier file of the same name is deleted first and
                            // replaced by the new download.
                            if (File.Exists(localPath))
                            {
                                File.Delete(localPath);
                            }
                            File.Move(tempPath, localPath);  // renaming
                            renameSucceeded = true;
                        }
                        catch (Exception ex)
                        {
                            Log.srvlog.Error($"[StartSingleDownload] Rename temp file failed for {item.FileName}: {ex}");
                            DeleteTempFile(tempPath);
                            item.Status = DownloadStatus.Failed;
                            item.DownloadProgress = 0;
                            _currentDownloadFailCount++;
                        }

                        if (renameSucceeded)
                        {
                            item.Status = DownloadStatus.Downloaded;
                            item.DownloadProgress = 100;
                            _currentDownloadSuccessCount++;
                        }
                    }

                    // Every outcome counts as completed, cancel included, so the batch always
                    // reaches its target.
                    _currentDownloadCompletedCount++;
                }
                // The client is disposed and detached here, once per transfer, after its last
                // event.
                wc.Dispose();
                item.WebClient = null;

                item.IsSelected = false;

                HandleDownloadsCompletion(targetCount);
            };

            try
            {
                Log.srvlog.Debug($"[StartSingleDownload] DownloadFileAsync tempPath: {tempPath}");
                // Synchronous exceptions, such as UriFormatException from new Uri on a malformed
                // URL, land in the catch below and count as failed and completed, like the early
                // failure path.
                wc.DownloadFileAsync(new Uri(url), tempPath);
            }
            catch (Exception ex)
            {
                timeoutTimer.Stop();
                Log.srvlog.Error($"[StartSingleDownload] failed: {ex}");
                DeleteTempFile(tempPath);
                item.IsInProgress = false;
                item.Status = DownloadStatus.Failed;
                wc.Dispose();
                item.WebClient = null;
                item.IsSelected = false;
                lock (_downloadCounterLock)
                {
                    _currentDownloadFailCount++;
                    _currentDownloadCompletedCount++;
                }
                HandleDownloadsCompletion(targetCount);
            }
        }

        private void HandleDownloadsCompletion(int targetCount)
        {
            // Check if any items are still in progress
            int completedCount;
            int successCount;
            int failCount;
            // Counters are snapshotted under the lock; the UI work below uses the snapshot.
            lock (_downloadCounterLock)
            {
                completedCount = _currentDownloadCompletedCount;
                successCount = _currentDownloadSuccessCount;
                failCount = _currentDownloadFailCount;
            }

            // IsDownloading clears once no item is in progress, whether or not this call shows the
            // summary.
            var stillInProgress = _manager.FileSharingList.Any(f => f.IsInProgress);
            if (!stillInProgress)
            {
                // Every download has attempted
                _manager.IsDownloading = false;
                _manager.CanDownload = _manager.FileSharingList.Any(f => f.IsSelected);
            }

            // When all downloads finish with a batched summary
            if (completedCount == targetCount)
            {
                // The canceled count is derived: target 5 with 3 successes and 0 failures gives 2
                // canceled and 3 equals 5 minus 2, so a toast shows 3; 3 successes, 1 failure and
                // 1 cancel give 3 against 4, so the error dialog shows; an all-canceled batch
                // shows neither.
                var canceled = targetCount - failCount - successCount;

                if (successCount > 0 && successCount == (targetCount - canceled) && !_cancelledByService)
                {
                    // The "%@" placeholder in the resource string is replaced with the success
                    // count.
                    new View.Toast(Properties.Resources.FileShare_Toast_DownloadSuccess.Replace("%@", successCount.ToString())).Show();
                }
                else if (failCount > 0 && !_cancelledByService)
                {
                    DialogManager.Register(new View.Dialog(Properties.Resources.FileShare_Dialog_DownloadError_Title, Properties.Resources.FileShare_Dialog_DownloadError_Description, "OK", false), DialogManager.Type.Others);
                    DialogManager.Dialog.ShowDialog();
                }

                // Reset counter
                lock (_downloadCounterLock)
                {
                    // Reset so the next batch starts from zero even if ButtonDownload_Click were
                    // not the next caller.
                    _currentDownloadCompletedCount = 0;
                    _currentDownloadSuccessCount = 0;
                    _currentDownloadFailCount = 0;
                }
                _cancelledByService = false;
            }
        }

        private static bool IsPathInsideDirectory(string baseDir, string path)
        {
            try
            {
                var basePath = string.IsNullOrEmpty(baseDir) ? Directory.GetCurrentDirectory() : baseDir;
                // A trailing separator is forced so a sibling folder with the same prefix fails:
                // base "C:\Downloads" becomes "C:\Downloads\", so "C:\Downloads2\a.txt" is outside
                // and "C:\Downloads\a.txt" inside; the comparison ignores case.
                var fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path that GetFullPath cannot resolve counts as outside.
                return false;
            }
        }

        private void DeleteTempFile(string tempPath)
        {
            // A missing temp file is a no-op, and delete errors are logged rather than thrown, so
            // the completion handler always reaches its counters.
            if (!File.Exists(tempPath))
            {
                return;
            }

            try
            {
                File.Delete(tempPath);
                Log.srvlog.Info($"[DeleteTempFile] Deleted temp file for {tempPath}");
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[DeleteTempFile] Delete failed for {tempPath}: {ex}");
            }
        }

        private void CheckBoxSelect_Checked(object sender, RoutedEventArgs e)
        {
            // Checking and unchecking both recompute download availability and the select-all
            // toggle.
            UpdateCanDownload();
        }

        private void CheckBoxSelect_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateCanDownload();
        }
    }
}
