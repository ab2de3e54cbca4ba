/*
 * Runs a maximized overlay window during a mirroring session. It places itself over the captured
 * monitor or area, hosts a floating toolbar, and lets the user draw ink annotations with undo. The
 * constructor reads the capture item from the main window's ServiceManager and works out the
 * overlay origin, which Window_Loaded applies before maximizing. Toolbar buttons pass screenshot,
 * picker and stop requests to the manager or the socket client. Window_Closed ends the session
 * unless the manager marked the close as part of changing the capture item. IsRestart keeps
 * session-level state alive for a following overlay.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using LormeLix.Properties;
using LormeLix.Service;
using LormeLix.View;
using WebRtc.NET.Utils;
using System.Windows.Interop;
using Microsoft.Expression.Interactivity.Core;
using static LormeLix.Config;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Media;
using Microsoft.Expression.Interactivity.Layout;
using System.Web;

namespace LormeLix
{
    /// <summary>
    /// ClientCanvas.xaml 的互動邏輯
    /// </summary>
    public partial class ClientCanvas : WindowNotifier
    {
        private const int ButtonOutsideHorizontalMargin = 73;
        private const int ButtonInsideHorizontalMargin = 157;
        private const int ButtonVerticalMargin = 80;
        private const int StackPanelHorizontalMarin = 75;
        private const int StackPanelVerticalMargin = 149;

        /// <summary>
        /// May be null; ButtonCapture_Click uses a null-conditional call, so with no client the
        /// screenshot command is simply not sent.
        /// </summary>
        private SocketClientService _socketClient;

        private MainWindow _main;
        private ServiceManager _manager;

        /// <summary>
        /// Overlay origin in WPF units. The constructor computes it once and Window_Loaded applies
        /// it.
        /// </summary>
        private double _left;
        private double _top;

        private bool _isMonitorItem;

        public bool IsClosed { get; private set; }
        public bool IsRestart { get; set; }

        /// <summary>
        /// Undo history: each entry is the Added collection of one StrokesChanged event, so the top
        /// entry is the batch of strokes added most recently while recording was on.
        /// </summary>
        private Stack<StrokeCollection> _stack = new Stack<StrokeCollection>();
        /// <summary>
        /// Switched off only around the removal in ButtonUndo_Click, so that removal is not itself
        /// pushed as history.
        /// </summary>
        private bool _isRecordingStrokes = true;

        private bool _isSupportScreenshot = true;

        public bool IsSupportScreenshot
        {
            get
            {
                return _isSupportScreenshot;
            }
            set
            {
                SetField(ref _isSupportScreenshot, value);
            }
        }

        /// <summary>
        /// Separate from the manager's CaptureEnabled that ButtonCapture_Click clears; this flag
        /// changes only through its own setter.
        /// </summary>
        private bool _captureEnabled = true;

        public bool CaptureEnabled
        {
            get
            {
                return _captureEnabled;
            }
            set
            {
                SetField(ref _captureEnabled, value);
            }
        }

        public bool IsMonitorItem
        {
            get
            {
                return _isMonitorItem;
            }
            set
            {
                SetField(ref _isMonitorItem, value);
            }
        }

        /// <summary>
        /// Requires Application.Current.MainWindow to be a MainWindow whose DataContext is a
        /// ServiceManager with a CaptureItem; otherwise the as-casts yield null and the first
        /// member access throws.
        /// </summary>
        public ClientCanvas(SocketClientService socketCleint)
        {
            InitializeComponent();
            // Lets bindings declared in the XAML resolve against this window's own properties.
            DataContext = this;

            _socketClient = socketCleint;

            // New strokes start in the blue palette colour with a fixed 10×10 tip taken from
            // Config, and IgnorePressure keeps the width constant whatever the pen pressure.
            ClientInkCanvas.DefaultDrawingAttributes.Color = Config.CanvasBlue;
            ClientInkCanvas.DefaultDrawingAttributes.Width = AnnotationWidth;
            ClientInkCanvas.DefaultDrawingAttributes.Height = AnnotationHeight;
            ClientInkCanvas.DefaultDrawingAttributes.IgnorePressure = true;
            // This one subscription drives both the undo stack and whether ButtonUndo is enabled.
            ClientInkCanvas.Strokes.StrokesChanged += Strokes_StrokesChanged;

            _main = System.Windows.Application.Current.MainWindow as MainWindow;
            _manager = _main.DataContext as ServiceManager;

            // Any capture type other than a single window counts as a monitor item.
            IsMonitorItem = _manager.CaptureItem.ItemType != MirrorItem.Type.Window;

            (double scaleWidth, double scaleHeight) = WebRtc.NET.Utils.Util.GetPrimaryScreenScale();
            // For window captures the overlay is anchored at the first screen's top-left corner
            // instead of the captured area's corner.
            if (_manager.CaptureItem.IsWindow)
            {
                (int left, int top) = WebRtc.NET.Utils.Util.GetFirsetScreenLeftTop();

                _left = left / scaleWidth;
                _top = top / scaleHeight;
            }
            else
            {
                _left = _manager.CaptureItem.Area.Left / scaleWidth;
                _top = _manager.CaptureItem.Area.Top / scaleHeight;
            }

            // The tutorial shows only once, because the flag is cleared and saved straight away;
            // the toolbar starts expanded until the first click in Window_MouseLeftButtonDown
            // shrinks it.
            if (Settings.Default.IsFirstTimeMirror)
            {
                GridTutorial.Visibility = System.Windows.Visibility.Visible;
                ExpandToolbar();
                Settings.Default.IsFirstTimeMirror = false;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Empties the history first, then the strokes; the StrokesChanged event raised by clearing
        /// disables ButtonUndo because the stroke count drops to zero.
        /// </summary>
        public void Clear()
        {
            _stack.Clear();
            ClientInkCanvas.Strokes.Clear();
        }

        /// <summary>
        /// Raised for additions and removals alike, but only e.Added is recorded. ButtonUndo
        /// follows whether any stroke remains on the canvas, not whether history is left.
        /// </summary>
        private void Strokes_StrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
        {
            if (_isRecordingStrokes)
            {
                _stack.Push(e.Added);
            }

            ButtonUndo.IsEnabled = ClientInkCanvas.Strokes.Count > 0;
        }

        /// <summary>
        /// Annotation mode shows the ink canvas and annotation bar and hides the normal bar and the
        /// extended-desktop button. Leaving it only collapses the canvas, so existing strokes
        /// remain and reappear on the next toggle.
        /// </summary>
        private void ButtonAnnotation_Click(object sender, RoutedEventArgs e)
        {
            var isAnnotationMode = ButtonAnnotation.IsChecked.Value;
            ClientInkCanvas.Visibility = isAnnotationMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            BorderNormalBar.Visibility = isAnnotationMode ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            BorderAnnotationBar.Visibility = isAnnotationMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ButtonExtendedDesktop.Visibility = isAnnotationMode ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        private void ButtonUndo_Click(object sender, RoutedEventArgs e)
        {
            // Without this, the removal's event would push a new entry, and the next undo would
            // pop that entry instead of the older strokes.
            _isRecordingStrokes = false;
            if (_stack.Count > 0)
            {
                // Remove raises StrokesChanged synchronously, while _isRecordingStrokes is still false.
                ClientInkCanvas.Strokes.Remove(_stack.Pop());
            }
            _isRecordingStrokes = true;
        }

        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            // Modal confirmation: strokes and history are cleared only when DialogResult is true;
            // cancelling or closing leaves it false or null.
            var dialog = new Dialog(LormeLix.Properties.Resources.Dialog_ClearAnnotation_Title,
                                    LormeLix.Properties.Resources.Dialog_ClearAnnotation_Description,
                                    LormeLix.Properties.Resources.Dialog_OK,
                                    LormeLix.Properties.Resources.Dialog_Cancel,
                                    false);
            DialogManager.Register(dialog, DialogManager.Type.Others);
            dialog.ShowDialog();
            if (dialog.DialogResult == true)
            {
                Clear();
            }
        }

        private void ButtonGreen_Click(object sender, RoutedEventArgs e)
        {
            // Changing DefaultDrawingAttributes affects only strokes drawn afterwards; existing
            // strokes keep their colour.
            ClientInkCanvas.DefaultDrawingAttributes.Color = Config.CanvasGreen;
        }

        private void ButtonRed_Click(object sender, RoutedEventArgs e)
        {
            ClientInkCanvas.DefaultDrawingAttributes.Color = Config.CanvasRed;
        }

        private void ButtonBlue_Click(object sender, RoutedEventArgs e)
        {
            ClientInkCanvas.DefaultDrawingAttributes.Color = Config.CanvasBlue;
        }

        private void ButtonYellow_Click(object sender, RoutedEventArgs e)
        {
            ClientInkCanvas.DefaultDrawingAttributes.Color = Config.CanvasYellow;
        }

        private void ButtonCapture_Click(object sender, RoutedEventArgs e)
        {
            // The manager's CaptureEnabled is cleared before the screenshot command is sent as a
            // Command-type message.
            _manager.CaptureEnabled = false;
            var json = new JsonFactory().GetScreenShotJson();
            _socketClient?.Send(json, SocketClientService.InfoType.Command);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ES_CONTINUOUS together with the SYSTEM and DISPLAY flags keeps the machine and
            // screen awake until another call replaces it. Window_Closed resets it with
            // ES_CONTINUOUS alone unless IsRestart is set.
            WebRtc.NET.Utils.Util.SetThreadExecutionState(WebRtc.NET.Utils.Util.EXECUTION_STATE.ES_SYSTEM_REQUIRED | WebRtc.NET.Utils.Util.EXECUTION_STATE.ES_DISPLAY_REQUIRED | WebRtc.NET.Utils.Util.EXECUTION_STATE.ES_CONTINUOUS);

            // The native window exists by the time Loaded is raised, so the manager receives a
            // real HWND here.
            _manager.ClientCanvasHandle = new WindowInteropHelper(this).Handle;

            // Moving the window while it is minimized and then maximizing it puts the maximized
            // overlay on the screen that contains (_left, _top), not on the screen where it
            // started.
            WindowState = WindowState.Minimized;
            Left = _left;
            Top = _top;
            WindowState = WindowState.Maximized;

            Log.srvlog.Info($"set ClientCanvas coordinate Left: {Left} Top: {Top} Width: {Width} Height: {Height} WindowStartupLocation: {WindowStartupLocation}");
        }

        private async void Window_Closed(object sender, EventArgs e)
        {
            Log.srvlog.Debug("ClientCanvas is closed");

            // A close caused by switching capture items consumes the flag and skips teardown, so
            // capture carries on for the new item; IsClosed stays false in that case.
            if (_manager.IsChangeCaptureItem)
            {
                _manager.IsChangeCaptureItem = false;
                return;
            }

            Log.srvlog.Debug("ready to StopCapture");

            IsClosed = true;

            if (_main != null)
            {
                // Specified-window captures stop the picker item; other captures restore the toast
                // registry settings instead.
                if (_manager.IsSpecifiedWindow)
                {
                    _manager.StopCapturePickerItem();
                }
                else
                {
                    Log.srvlog.Debug("Restore toast registry in ClientCanvas_Closed");
                    _manager.RestoreToastRegistry();
                }

                // Undoes the NextOn state set by ButtonPicker_Click so that the next session
                // starts from FirstOn.
                if (_manager.PickerState == ServiceManager.State.NextOn)
                {
                    _manager.PickerState = ServiceManager.State.FirstOn;
                }

                _main.ButtonMirror.IsChecked = false;

                // Read before CurrentMode is reset to None below, so the WebRTC stop receives the
                // mode that was actually running.
                var serviceType = _manager.CurrentMode;

                // A restart keeps the extended desktop, the service lock, the mode and the wake
                // request for the overlay that follows; the media transport is stopped either way.
                if (!IsRestart)
                {
                    _manager.ResetExtendedDesktop();

                    _main.IsServiceLocked = false;
                    _manager.CurrentMode = ServiceMode.None;

                    WebRtc.NET.Utils.Util.SetThreadExecutionState(WebRtc.NET.Utils.Util.EXECUTION_STATE.ES_CONTINUOUS);
                }

                // Config.TcpMirrorUpEnabled selects the transport to stop. Only the WebRTC path is
                // awaited, and because this is an async void handler, any exception after the
                // await goes to the dispatcher.
                if (TcpMirrorUpEnabled)
                {
                    _manager.StopTcpMediaManager();
                }
                else
                {
                    await _manager.StopWebRTCServiceAsync(serviceType);
                }
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first click anywhere dismisses the tutorial and shrinks the toolbar that the
            // constructor expanded; later clicks only collapse the already hidden grid again.
            if (GridTutorial.Visibility == System.Windows.Visibility.Visible)
            {
                ShrinkToolbar();
            }
            GridTutorial.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void ButtonStop_Click(object sender, RoutedEventArgs e)
        {
            _manager.StopService(false);
        }

        private void BorderToolbar_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover expand and shrink apply only while the normal bar is visible, so in annotation
            // mode the toolbar keeps its current width.
            if (BorderNormalBar.Visibility == System.Windows.Visibility.Visible)
            {
                ExpandToolbar();
            }
        }

        private void BorderToolbar_MouseLeave(object sender, MouseEventArgs e)
        {
            if (BorderNormalBar.Visibility == System.Windows.Visibility.Visible)
            {
                ShrinkToolbar();
            }
        }

        private void MouseDragElementBehavior_DragFinished(object sender, MouseEventArgs e)
        {
            // Clamps the dragged toolbar inside the window. For example, with ActualWidth 1920 and
            // the expanded width 235, X 1800 becomes 1685. The far-edge checks run last, so they
            // decide the result when the toolbar is larger than the window.
            if (DragElement.Y < 0)
            {
                DragElement.Y = 0;
            }
            if (DragElement.X < 0)
            {
                DragElement.X = 0;
            }
            if (DragElement.X + BorderToolbar.Width > this.ActualWidth)
            {
                DragElement.X = this.ActualWidth - BorderToolbar.Width;
            }
            if (DragElement.Y + BorderToolbar.Height > this.ActualHeight)
            {
                DragElement.Y = this.ActualHeight - BorderToolbar.Height;
            }
        }

        private void ExpandToolbar()
        {
            // Pairs with ShrinkToolbar's 32/24 widths; the sharing text and the right-hand buttons
            // are shown only in this expanded state.
            BorderToolbar.Width = 235;
            BorderNormalBar.Width = 127;
            SharingTextBlock.Visibility = System.Windows.Visibility.Visible;
            GridRightButtons.Visibility = System.Windows.Visibility.Visible;
        }

        private void ShrinkToolbar()
        {
            BorderToolbar.Width = 32;
            BorderNormalBar.Width = 24;
            SharingTextBlock.Visibility = System.Windows.Visibility.Collapsed;
            GridRightButtons.Visibility = System.Windows.Visibility.Collapsed;
        }

        private async void ButtonPicker_Click(object sender, RoutedEventArgs e)
        {
            // NextOn marks a re-pick during an active session, and Window_Closed turns it back to
            // FirstOn.
            _manager.PickerState = ServiceManager.State.NextOn;
            await _manager.StartCreatePickerAsync();

            // The picker may have changed the capture item, so the monitor flag and the receiver's
            // resolution are refreshed from the new item's TargetWidth and TargetHeight.
            IsMonitorItem = _manager.CaptureItem.ItemType != MirrorItem.Type.Window;

            string json = new JsonFactory().GetClientResolutionJson(_manager.CaptureItem.TargetWidth, _manager.CaptureItem.TargetHeight);
            _manager.SendCommend(json);
        }
    }
}
