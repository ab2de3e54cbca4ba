/*
 * Shows a remote host's picture in a WPF window with an ink overlay, and turns local mouse,
 * right-click and key input into JSON commands sent through the socket client. SetHostInfo
 * supplies the host resolution and UpdateFrameSize supplies the frame size. UpdateInkCanvasSize
 * combines both to fit the overlay, and GetX/GetY scale pointer positions back into host pixels.
 * Annotation and touch modes are kept mutually exclusive by their property setters, and every
 * input handler checks them. Closing the window restores the main window and stops the TCP or
 * WebRTC service for the mode that was running.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SharpDX.Direct3D11;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public partial class RenderWindow : WindowNotifier
    {
        /// <summary>
        /// Set only in Window_Closed.
        /// </summary>
        public bool IsClosed { get; private set; }

        /// <summary>
        /// Read on close: when true, the main window lock, the service mode and the execution state
        /// are left untouched.
        /// </summary>
        public bool IsRestart { get; set; }

        /// <summary>
        /// Null until SetHostInfo runs; every send uses ?. so input arriving before that is
        /// dropped.
        /// </summary>
        private SocketClientService socketClient;
        /// <summary>
        /// Time of the last touch move actually sent; used to throttle moves.
        /// </summary>
        private DateTime _timestamp = DateTime.Now;
        /// <summary>
        /// Clears the local ink strokes two seconds after a mouse up unless the button is pressed
        /// again; the timer stops itself once it clears.
        /// </summary>
        private DispatcherTimer _timer = new DispatcherTimer();

        public VideoBuffer buffer;
        private MainWindow _main;
        private ServiceManager _manager;

        /// <summary>
        /// Host resolution in host pixels, used for coordinate scaling and pen size.
        /// </summary>
        private float _hostWidth;
        private float _hostHeight;
        private float _frameWidth;
        private float _frameHeight;

        /// <summary>
        /// True between a down and an up; lets a move synthesize a missing down and stops the timer
        /// from clearing strokes mid-drag.
        /// </summary>
        private bool _isMouseDownInImage;
        /// <summary>
        /// Set when the previous key-up was made with a modifier held, so that the next key-up is
        /// not sent.
        /// </summary>
        private bool _isModeiferLastTime;
        /// <summary>
        /// Virtual-key code of the modifier held at the last key-up, or 0 for none.
        /// </summary>
        private int _modifierKeyCode;

        /// <summary>
        /// Each mode acts only when both its Enabled and its Checked flag are true.
        /// </summary>
        private bool _isAnnotationEnabled;
        private bool _isAnnotationChecked;
        private bool _isTouchEnabled;
        private bool _isTouchChecked;
        private bool _isController;
        private bool _isSupportScreenshot = true;
        private bool _captureEnabled = true;


        /// <summary>
        /// Assumes the application's main window is a MainWindow whose DataContext is the
        /// ServiceManager.
        /// </summary>
        public RenderWindow()
        {
            InitializeComponent();
            DataContext = this;
            _main = Application.Current.MainWindow as MainWindow;
            _manager = _main.DataContext as ServiceManager;

            ButtonBlue.IsChecked = true;
            InkCanvasRender.DefaultDrawingAttributes.Color = Config.CanvasBlue;

            // Each tick clears only while no drag is in progress; otherwise it keeps ticking until
            // a tick finds the button released.
            _timer.Interval = TimeSpan.FromSeconds(2);
            _timer.Tick += (s, e) =>
            {
                if (_isMouseDownInImage == false)
                {
                    InkCanvasRender.Strokes.Clear();
                    _timer.Stop();
                }
            };
        }

        /// <summary>
        /// Must be called before input can reach the host, since it sets the socket and the host
        /// size that GetX/GetY divide by.
        /// </summary>
        public void SetHostInfo(SocketClientService socketContext, int width, int height)
        {
            socketClient = socketContext;
            _hostWidth = width;
            _hostHeight = height;
            UpdateInkCanvasSize();
        }

        public void UpdateFrameSize(int w, int h)
        {
            // Skips the resize when the frame size is unchanged, so repeated frames of the same
            // size cost nothing.
            if (_frameWidth == w && _frameHeight == h) return;
            _frameWidth = w;
            _frameHeight = h;
            UpdateInkCanvasSize();
        }

        /// <summary>
        /// Finds the largest region of the frame with the host's aspect ratio and scales it to
        /// RemoteImage's displayed size. Example: frame 1920x1080, host 1000x2000 gives hostRatio
        /// 0.5 ≤ 1.78, so the region is 540x1080; with RemoteImage at 960x540 the canvas becomes
        /// 270 wide and 540 high.
        /// </summary>
        private void UpdateInkCanvasSize()
        {
            // Avoids division by zero until both the host size and a frame size are known.
            if (_frameWidth <= 0 || _frameHeight <= 0 || _hostWidth <= 0 || _hostHeight <= 0) return;
            var hostRatio = _hostWidth / _hostHeight;
            var frameRatio = _frameWidth / _frameHeight;
            float renderWidth, renderHeight;
            if (hostRatio <= frameRatio)
            {
                renderHeight = _frameHeight;
                renderWidth = _frameHeight * hostRatio;
            }
            else
            {
                renderWidth = _frameWidth;
                renderHeight = _frameWidth / hostRatio;
            }
            InkCanvasRender.Height = RemoteImage.ActualHeight * renderHeight / _frameHeight;
            InkCanvasRender.Width = RemoteImage.ActualWidth * renderWidth / _frameWidth;
        }

        /// <summary>
        /// Keeps the current aspect ratio and sets the longer side to a fraction of the primary
        /// screen. Example: 1600x900 on a 1920-wide screen with a scale of 0.5 becomes 960x540; a
        /// square window takes the height branch.
        /// </summary>
        public void CalculateProperSize()
        {
            var ratio = (float)this.Width / (float)this.Height;

            if (ratio > 1) // horizontal
            {
                this.Width = SystemParameters.PrimaryScreenWidth * Config.renderWindowScale;
                this.Height = this.Width / ratio;
            }
            else
            {
                this.Height = SystemParameters.PrimaryScreenHeight * Config.renderWindowScale;
                this.Width = this.Height * ratio;
            }
        }

        public void StartBufferTimer()
        {
            // Each call replaces any previous buffer.
            buffer = new VideoBuffer(this);
        }

        #region Mouse & Keyboard Event

        protected override void OnStateChanged(EventArgs e)
        {
            // The window has a border only while the base state-change handling runs, and is
            // borderless again afterwards.
            WindowStyle = WindowStyle.SingleBorderWindow;
            base.OnStateChanged(e);
            WindowStyle = WindowStyle.None;

        }

        private void OnMouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            SendMouseDown(e);
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            SendMouseMove(e);
        }

        private void OnMouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            SendMouseUp(e);
        }

        /// <summary>
        /// Sends an up so the host does not see a touch that stays pressed; this also starts the
        /// stroke-clearing timer.
        /// </summary>
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Scenario: Drag mouse out of image area then mouse up.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                SendMouseUp(e);
            }
        }

        /// <summary>
        /// In touch mode a right click is sent to the host as a back-key press.
        /// </summary>
        private void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsTouchEnabled && IsTouchChecked)
            {
                JsonFactory factory = new JsonFactory();
                string jsonStr = factory.GetKeyPressJson(JsonConfig.KeyCodeBackKey);
                socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
            }
        }

        /// <summary>
        /// Marks the press even when neither mode is active. Annotation is tested first, though the
        /// setters already keep both modes from being checked at once.
        /// </summary>
        private void SendMouseDown(MouseEventArgs e)
        {
            _isMouseDownInImage = true;
            if (IsAnnotationEnabled && IsAnnotationChecked)
            {
                JsonFactory factory = new JsonFactory();
                string jsonStr = factory.GetTouchJson(GetX(e), GetY(e), "down", "annotation");
                socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
            }
            else if (IsTouchEnabled && IsTouchChecked)
            {
                JsonFactory factory = new JsonFactory();
                string jsonStr = factory.GetTouchJson(GetX(e), GetY(e), "down", "touch");
                socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
            }
        }

        /// <summary>
        /// Acts only while the left button is held. If the press began outside the image, a down is
        /// synthesized first. Annotation moves go out on every event, while touch moves are sent at
        /// most once per Config.MoveTimestamp milliseconds.
        /// </summary>
        private void SendMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (_isMouseDownInImage == false)
                {
                    SendMouseDown(e);
                }

                if (IsAnnotationEnabled && IsAnnotationChecked)
                {
                    JsonFactory factory = new JsonFactory();
                    string jsonStr = factory.GetTouchJson(GetX(e), GetY(e), "move", "annotation");
                    socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
                }
                else if (IsTouchEnabled && IsTouchChecked)
                {
                    DateTime tempTime = DateTime.Now;
                    if (tempTime.Subtract(_timestamp).TotalMilliseconds > Config.MoveTimestamp)
                    {
                        // The timestamp advances only when a move is sent, so the skipped moves
                        // are simply dropped.
                        _timestamp = tempTime;
                        JsonFactory factory = new JsonFactory();
                        string jsonStr = factory.GetTouchJson(GetX(e), GetY(e), "move", "touch");
                        socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
                    }
                }
            }
        }

        /// <summary>
        /// Starts the timer so that local strokes fade two seconds after release.
        /// </summary>
        private void SendMouseUp(MouseEventArgs e)
        {
            _isMouseDownInImage = false;
            _timer.Start();

            if (IsAnnotationEnabled && IsAnnotationChecked)
            {
                JsonFactory factory = new JsonFactory();
                string jsonStr = factory.GetTouchJson(GetX(e), GetY(e), "up", "annotation");
                socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
            }
            else if (IsTouchEnabled && IsTouchChecked)
            {
                JsonFactory factory = new JsonFactory();
                string jsonStr = factory.GetTouchJson(GetX(e), GetY(e), "up", "touch");
                socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
            }
        }

        /// <summary>
        /// Maps a position on the ink canvas to host pixels, truncating toward zero. Example: host
        /// width 1080, canvas 270 wide, X 135 gives a ratio of 4 and a result of 540.
        /// </summary>
        private int GetX(MouseEventArgs e)
        {
            var point = e.GetPosition(InkCanvasRender);
            var ratio = _hostWidth / (float)InkCanvasRender.ActualWidth;
            return (int)(point.X * ratio);
        }

        private int GetY(MouseEventArgs e)
        {
            var point = e.GetPosition(InkCanvasRender);
            var ratio = _hostHeight / (float)InkCanvasRender.ActualHeight;
            return (int)(point.Y * ratio);
        }

        /// <summary>
        /// Picks the first checked button in the order yellow, blue, red, green. It sets the local
        /// pen to the matching colour and sends that RGB value. With none checked it sends 0 and
        /// leaves the pen unchanged.
        /// </summary>
        private void SendAnnotationColorJson()
        {
            int colorRGB = 0;
            if (ButtonYellow.IsChecked == true)
            {
                colorRGB = Config.ColorYellow;
                InkCanvasRender.DefaultDrawingAttributes.Color = Config.CanvasYellow;
            }
            else if (ButtonBlue.IsChecked == true)
            {
                colorRGB = Config.ColorBlue;
                InkCanvasRender.DefaultDrawingAttributes.Color = Config.CanvasBlue;
            }
            else if (ButtonRed.IsChecked == true)
            {
                colorRGB = Config.ColorRed;
                InkCanvasRender.DefaultDrawingAttributes.Color = Config.CanvasRed;
            }
            else if (ButtonGreen.IsChecked == true)
            {
                colorRGB = Config.ColorGreen;
                InkCanvasRender.DefaultDrawingAttributes.Color = Config.CanvasGreen;
            }

            JsonFactory factory = new JsonFactory();
            string jsonStr = factory.GetAnnotationColortJson(colorRGB);
            socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
        }

        #endregion Mouse & Keyboard Event

        #region Button Method

        private void ButtonColor_Click(object sender, RoutedEventArgs e)
        {
            SendAnnotationColorJson();
        }

        /// <summary>
        /// Clear and undo are only sent to the host; local strokes are not touched here.
        /// </summary>
        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            JsonFactory factory = new JsonFactory();
            string jsonStr = factory.GetClearAnnotationJson();
            socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);

        }

        private void ButtonUndo_Click(object sender, RoutedEventArgs e)
        {
            JsonFactory factory = new JsonFactory();
            string jsonStr = factory.GetUndoAnnotationJson();
            socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
        }

        private void ButtonCapture_Click(object sender, RoutedEventArgs e)
        {
            // The manager's capture flag is turned off before the screenshot request goes out.
            _manager.CaptureEnabled = false;
            JsonFactory factory = new JsonFactory();
            string jsonStr = factory.GetScreenShotJson();
            socketClient?.Send(jsonStr, SocketClientService.InfoType.Command);
        }

        private void ButtonControl_Click(object sender, RoutedEventArgs e)
        {
            _main.ShowGridControl();
        }

        #endregion Button Method

        #region Window Method

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Asks Windows to keep the system and display awake continuously while this window is
            // open.
            Util.SetThreadExecutionState(Util.EXECUTION_STATE.ES_SYSTEM_REQUIRED |
                                         Util.EXECUTION_STATE.ES_DISPLAY_REQUIRED |
                                         Util.EXECUTION_STATE.ES_CONTINUOUS);
            // The tutorial overlay is shown only once, because the flag is saved as false right
            // away.
            if (Properties.Settings.Default.IsFirstTimeDisplay)
            {
                GridDisplayTutorial.Visibility = Visibility.Visible;
                Properties.Settings.Default.IsFirstTimeDisplay = false;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// The handler is async void, so the window is already closed and its exceptions are not
        /// observed by any caller.
        /// </summary>
        private async void Window_Closed(object sender, EventArgs e)
        {
            Log.srvlog.Debug("RenderWindow is closed");

            IsClosed = true;

            if (_main != null && _manager != null)
            {
                _main.ButtonReceive.IsChecked = false;
                _main.ShowWindowOnTop();
                // Read before it is reset to None below, so the stop call receives the mode that
                // was actually running.
                ServiceMode serviceMode = _manager.CurrentMode;

                if (IsRestart == false)
                {
                    _main.IsServiceLocked = false;
                    _manager.CurrentMode = ServiceMode.None;
                    // Passing ES_CONTINUOUS alone clears the keep-awake request made on load.
                    Util.SetThreadExecutionState(Util.EXECUTION_STATE.ES_CONTINUOUS);
                }

                if (Config.TcpMirrorDownEnabled)
                {
                    _manager.StopTcpSynchronizeManager();
                }
                else
                {
                    await _manager.StopWebRTCServiceAsync(serviceMode);
                }
            }
        }

        private void RemoteImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateInkCanvasSize();
        }

        /// <summary>
        /// Clears strokes drawn at the old scale, then sizes the pen so it matches the host's
        /// annotation width in host pixels. Example: a host width of 1080, a canvas 270 wide and
        /// Config.HostAnnotationWidth at 8 give a pen width of 2.
        /// </summary>
        private void InkCanvasRender_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            InkCanvasRender.Strokes.Clear();

            if (InkCanvasRender.ActualWidth != 0 && InkCanvasRender.ActualHeight != 0)
            {
                InkCanvasRender.DefaultDrawingAttributes.Width = Config.HostAnnotationWidth * InkCanvasRender.ActualWidth / _hostWidth;
                InkCanvasRender.DefaultDrawingAttributes.Height = Config.HostAnnotationHeight * InkCanvasRender.ActualHeight / _hostHeight;
            }
        }

        /// <summary>
        /// Disabling a mode also unchecks it, so a mode cannot stay selected without its
        /// capability.
        /// </summary>
        public bool IsAnnotationEnabled
        {
            get => _isAnnotationEnabled;
            set
            {
                SetField(ref _isAnnotationEnabled, value);
                if (value == false)
                {
                    IsAnnotationChecked = false;
                }
            }
        }

        /// <summary>
        /// Checking annotation unchecks touch and sends the current colour, so the host draws in
        /// the same colour as the local pen.
        /// </summary>
        public bool IsAnnotationChecked
        {
            get => _isAnnotationChecked;
            set
            {
                SetField(ref _isAnnotationChecked, value);
                if (value == true)
                {
                    IsTouchChecked = false;
                    SendAnnotationColorJson();
                }
            }
        }

        public bool IsTouchEnabled
        {
            get => _isTouchEnabled;
            set
            {
                SetField(ref _isTouchEnabled, value);
                if (value == false)
                {
                    IsTouchChecked = false;
                }
            }
        }

        /// <summary>
        /// Checking touch unchecks annotation. The two setters don't recurse endlessly, because
        /// setting false triggers nothing further.
        /// </summary>
        public bool IsTouchChecked
        {
            get => _isTouchChecked;
            set
            {
                SetField(ref _isTouchChecked, value);
                if (value == true)
                {
                    IsAnnotationChecked = false;
                }
            }
        }

        public bool IsController
        {
            get => _isController;
            set
            {
                SetField(ref _isController, value);
            }
        }
        public bool IsSupportScreenshot
        {
            get => _isSupportScreenshot;
            set
            {
                SetField(ref _isSupportScreenshot, value);
            }
        }

        public bool CaptureEnabled
        {
            get => _captureEnabled;
            set
            {
                SetField(ref _captureEnabled, value);
            }
        }

        /// <summary>
        /// Key-down is only logged; keys are sent on key-up.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (IsTouchEnabled && IsTouchChecked)
            {
                var vkCode = KeyInterop.VirtualKeyFromKey(e.Key);
                var modifier = Keyboard.Modifiers;
                Log.srvlog.Info($"[KeyEventArgs] Down: {e.Key} VK:{vkCode} HEX:{vkCode:X2} Modifiers: {modifier}");
            }
        }

        /// <summary>
        /// Translates a released key plus the held modifier into the host's key code through
        /// ReverseMapping. A missing entry leaves reverseKeyCode at its default value.
        /// </summary>
        private void Window_KeyUP(object sender, KeyEventArgs e)
        {
            if (IsTouchEnabled && IsTouchChecked)
            {
                // With Alt held, e.Key is Key.System and the released key is in e.SystemKey.
                var vkCode = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
                // Suppresses the release of the modifier itself. Example for Ctrl+C: releasing C
                // with Ctrl held looks up (C, 162) and sends it. Releasing Ctrl then sees 162
                // stored, sets the flag, sends nothing and clears the flag.
                if (_modifierKeyCode != 0) _isModeiferLastTime = true;
                // Maps a single modifier to the left-hand Shift, Control, Alt or Windows
                // virtual-key code. Combinations fall to default and keep the previous value.
                switch (Keyboard.Modifiers)
                {
                    case ModifierKeys.None:
                        _modifierKeyCode = 0;
                        break;
                    case ModifierKeys.Shift:
                        _modifierKeyCode = 160;
                        break;
                    case ModifierKeys.Control:
                        _modifierKeyCode = 162;
                        break;
                    case ModifierKeys.Alt:
                        _modifierKeyCode = 164;
                        break;
                    case ModifierKeys.Windows:
                        _modifierKeyCode = 91;
                        break;
                    default:
                        break;
                }
                _manager.KeyCodeConfig.ReverseMapping.TryGetValue((vkCode, _modifierKeyCode), out var reverseKeyCode);
                Log.srvlog.Info($"[KeyEventArgs] Up: {e.Key} VK:{vkCode} HEX:{vkCode:X2} Modifiers: {Keyboard.Modifiers} reverseKeyCode: {reverseKeyCode}");

                if (!_isModeiferLastTime)
                {
                    var jsonStr = new JsonFactory().GetKeyBoardJson(reverseKeyCode);
                    _manager.SendCommend(jsonStr);
                }
                else
                {
                    _isModeiferLastTime = false;
                }
            }
        }

        /// <summary>
        /// A click anywhere on the window dismisses the tutorial overlay.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if(GridDisplayTutorial.Visibility==Visibility.Visible)
            	GridDisplayTutorial.Visibility = Visibility.Collapsed;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Avoid return or space keydown affect button function during touch mode on!
            if (IsTouchEnabled && IsTouchChecked)
            {
                // Only the key-down is swallowed. The key-up still reaches Window_KeyUP, so Return
                // and Space are still forwarded to the host.
                if(e.Key == Key.Return || e.Key == Key.Space)
                    e.Handled = true;
            }
        }
        #endregion Window Method

    }
}
