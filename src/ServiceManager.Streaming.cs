/*
 * Runs the WebRTC side of casting, in four parts: it opens and closes sessions one at a time,
 * feeds captured screen frames into the session, draws remote frames into the render or webcam
 * window, and sets up media sharing and screenshot downloads. A start waits on _webRtcClose until
 * the previous session has closed and then resets it; a disposed callback sets it again after a
 * one-shot timer. Capture reconfiguration uses a handshake: SetVideoCapturer raises _captureSkip
 * and waits until a capture path acknowledges through _captureSkipEvent. _captureWidth and
 * _captureHeight hold the size the capturer was last set to, and the capture and render paths
 * compare frames against that size.
 */
using LitJson;
using log4net;
using Microsoft.Win32;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WebSocketSharp;
using WebRtc.NET.Utils;
using LormeLix.View;
using Windows.Graphics.Capture;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Net.Http;
using static LormeLix.ServiceManager;
using static LormeLix.MainWindow;

namespace LormeLix
{
    public partial class ServiceManager : Notifier
    {
        private WebRTCService _webRTCService;
        private MediaShareWindow _mediaShareWindow;
        private Dialog _waitConnectDialog;
        /// <summary>
        /// Used as the divisor in 1000 / _castFps with integer division, so 30 gives a 33 ms tick;
        /// a value of zero would throw in StartCapture.
        /// </summary>
        private int _castFps = Config.CameraFps;
        /// <summary>
        /// Passed unchanged, together with _castMaxBitrate, to every SetVideoCapturer call in this
        /// file.
        /// </summary>
        private int _castMinBitrate;
        private int _castMaxBitrate;
        /// <summary>
        /// Scales Config.CastResolutionFullWidth and Config.CastResolutionFullHeight before they
        /// reach the capturer; 1 keeps the full resolution.
        /// </summary>
        private double _castRatio = 1;
        /// <summary>
        /// Size the capturer is set to. The Direct3D mirror path pushes only frames of this size,
        /// and camera rendering rebuilds the D3D9 device when a frame differs from it.
        /// </summary>
        private int _captureWidth;
        private int _captureHeight;
        /// <summary>
        /// Size of the last picker item the capturer was set to; a change triggers a new
        /// SetVideoCapturer call in StartCapturePickerItem.
        /// </summary>
        private int _lastSizeWidth;
        private int _lastSizeHeight;
        /// <summary>
        /// Last frame size posted to the render window, so that only size changes reach the UI
        /// thread.
        /// </summary>
        private int _lastFrameWidth;
        private int _lastFrameHeight;
        /// <summary>
        /// When true, forces one capturer reconfiguration on the next picker frame; cleared as soon
        /// as that happens.
        /// </summary>
        private bool _hostTypeCast;
        /// <summary>
        /// Loop condition of StartCapture; clearing it ends the loop after the current tick.
        /// </summary>
        private bool _isCapturing;
        /// <summary>
        /// Asks the capture paths to drop frames; they acknowledge by setting _captureSkipEvent.
        /// </summary>
        private bool _captureSkip;
        /// <summary>
        /// Checked before each frame push and before the camera capturer is reconfigured; this file
        /// only reads it.
        /// </summary>
        private bool _canPushFrame = true;
        /// <summary>
        /// Set while a D3D9 device rebuild is running, so frames arriving meanwhile do not start a
        /// second rebuild.
        /// </summary>
        private bool _d3d9ReInit;
        /// <summary>
        /// Turns on the resolution check that InitMediaShare applies to selected videos.
        /// </summary>
        private bool _filterVideoFormat;
        /// <summary>
        /// Camera name set through SetVideoDevice; SetVideoCapturer uses it to tell front from back
        /// cameras.
        /// </summary>
        private string _videoDevice;
        private MirrorItem.Type _lastCaptureItemType;
        /// <summary>
        /// The entry whose Codec is "default" gives the largest video resolution allowed when
        /// _filterVideoFormat is on.
        /// </summary>
        private IEnumerable<VideoFormat> _supportVideoFormat = new List<VideoFormat>();
        private readonly VideoFormatChecker _videoFormatChecker = new VideoFormatChecker();
        /// <summary>
        /// Held around the Direct3D 11 screen capture call in StartCapture.
        /// </summary>
        private readonly object _screenCaptureLock = new object();
        /// <summary>
        /// Set by a capture path when it skips a frame and reset when it handles one;
        /// SetVideoCapturer waits on it before reconfiguring.
        /// </summary>
        private readonly ManualResetEvent _captureSkipEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set once the StartCapture loop has exited.
        /// </summary>
        private readonly ManualResetEvent _captureEnd = new ManualResetEvent(false);
        // Signalled while no WebRTC session is open, so the first start does not wait.
        private readonly ManualResetEvent _webRtcClose = new ManualResetEvent(true);
        /// <summary>
        /// Admits one start or stop at a time, so a stop never runs halfway through a start and the
        /// reverse.
        /// </summary>
        private readonly SemaphoreSlim _webRtcLifecycleGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One-shot timer created by WebRtcDisposedCallback to signal _webRtcClose after a delay.
        /// </summary>
        private System.Threading.Timer _webrtcCloseTimer;

        /// <summary>
        /// Frees the HBITMAP that Bitmap.GetHbitmap creates in CopyScreen; the managed Bitmap does
        /// not own that handle.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Shows the connect dialog modally, so the calling thread waits until it closes; the
        /// instance is also kept in _waitConnectDialog.
        /// </summary>
        private void ShowWaitConnectDialog()
        {
            _waitConnectDialog = new Dialog(Properties.Resources.Dialog_Connect_Title, Properties.Resources.Dialog_Connect_Description, 
                Properties.Resources.Dialog_Cancel, false);
            DialogManager.Register(_waitConnectDialog, DialogManager.Type.Others);
            _waitConnectDialog.ShowDialog();

            // Disconnect if user clicked Cancel button
            if (_waitConnectDialog.DialogResult == true)
            {
                Disconnect();

                // A cancelled wait also ends any pending reconnect to the same host, which means
                // the reconnect timer is cancelled and its running flag cleared.
                if (IsReconnectSameHost)
                {
                    IsReconnectSameHost = false;
                    if (_isReconnectTimerRunning)
                    {
                        CancelReconnectTimeout();
                        _isReconnectTimerRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Wrapper for StartWebRtcMain: serializes lifecycle operations.
        /// </summary>
        private async Task StartWebRTCServiceAsync(string sdpHost)
        {
            // The gate is held for the whole start, including the wait for the previous close, and
            // is released in finally on every path.
            await _webRtcLifecycleGate.WaitAsync();
            try
            {
                // If a previous close was triggered and we haven't observed it yet, wait for close to settle.
                if (!_webRtcClose.WaitOne(0))
                {
                    // The wait runs on a pool thread, so the awaiting thread is not blocked, and
                    // Config.WebRtcWaitCloseTimeout bounds it.
                    await Task.Run(
                        () => _webRtcClose.WaitOne(Config.WebRtcWaitCloseTimeout));

                    // If the close wasn't observed, force-set to avoid a stuck "blind spot".
                    _webRtcClose.Set();
                }
                // Clear the close flag so that new capture threads can run properly.
                _webRtcClose.Reset();

                // The close flag stays reset while this session lives; WebRtcDisposedCallback
                // later sets it through its timer.
                await StartWebRtcMain(sdpHost);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so callers always see a completed task.
                Log.srvlog.Error($"[StartWebRTCServiceAsync] failed, sdpHost: {sdpHost}, exception: {ex}");
            }
            finally
            {
                _webRtcLifecycleGate.Release();
            }
        }

        /// <summary>
        /// Runs the unlock on the dispatcher thread, because it sets a property on the main window.
        /// </summary>
        private void WebRtcConnectedCallback(WebRTCService service, JsonData msgJson)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Unlock MenuStart and ButtonConnect
                (Application.Current.MainWindow as MainWindow).IsServiceLocked = false;
            }));
        }

        /// <summary>
        /// A remote or native close stops the whole service on the UI thread. A stop started
        /// through StopWebRTCServiceAsync first unsubscribes this handler, so it does not come back
        /// here.
        /// </summary>
        private void WebRtcClosedCallback(WebRTCService service, JsonData msgJson)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.StopService(false);
            }));
        }

        /// <summary>
        /// Sets no signal directly. If the close flag is still clear, it starts a one-shot timer
        /// (period Timeout.Infinite) that sets the flag after Config.WebRtcWaitCloseTimeout.
        /// </summary>
        private void WebRtcDisposedCallback(WebRTCService service, JsonData msgJson)
        {
            if (_webRtcClose.WaitOne(0) == false)
            {
                _webrtcCloseTimer = new System.Threading.Timer(
                    new TimerCallback(DisposedTimerCallback), null,
                    Config.WebRtcWaitCloseTimeout, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Setting the flag lets a waiting or later StartWebRTCServiceAsync go ahead.
        /// </summary>
        private void DisposedTimerCallback(object state)
        {
            _webRtcClose.Set();
        }

        /// <summary>
        /// Tears down the parts specific to the mode and then stops the session, all under the
        /// lifecycle gate, so it cannot overlap a start.
        /// </summary>
        public async Task StopWebRTCServiceAsync(ServiceMode mode)
        {
            await _webRtcLifecycleGate.WaitAsync();
            try
            {
                // Returning here still releases the gate in finally. A stop on a missing or
                // already stopped session does nothing; one that a failure marked disconnected is
                // still stopped.
                if (_webRTCService == null || _webRTCService.GetSession().Cancel.IsCancellationRequested)
                    return;

                switch (mode)
                {
                    // Clearing _isCapturing ends the StartCapture loop after its current tick;
                    // audio recording is stopped and disposed before the session stops.
                    case ServiceMode.Mirror:
                        _isCapturing = false;

                        // Stop to record audio and dispose
                        _audioManager.StopRecording();
                        _audioManager.Dispose();

                        // Uninstall IDD to isolate screen
                        Util.EnableIdd(false);

                        break;
                    case ServiceMode.Camera:
                        // The frame callback is removed before the capturer stops, so no frame
                        // reaches OpenCvArgbCallback during shutdown; cancelling the render token
                        // reaches the DrawFrame calls that take it.
                        _openCvCapturer.ArgbCallback -= OpenCvArgbCallback;
                        _openCvCapturer.Stop();
                        _renderTokenSource.Cancel();

                        // Stop to record audio and dispose
                        _audioManager.StopRecording();
                        _audioManager.Dispose();
                        break;
                    case ServiceMode.Display:
                        // Display mode has no local capture or audio, so only rendering is
                        // cancelled.
                        _renderTokenSource.Cancel();
                        break;
                    default:
                        Log.srvlog.Warn($"[StopWebRTCServiceAsync] Unhandled mode: {mode}");
                        break;
                }

                // Unsubscribing before StopAsync keeps the close raised by this stop from calling
                // StopService again.
                _webRTCService.OnClosed -= WebRtcClosedCallback;
                await _webRTCService.StopAsync();

                if (mode == ServiceMode.Mirror)
                {
                    (Application.Current.MainWindow as MainWindow).ButtonMirror.IsChecked = false;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; the gate is still released in finally.
                Log.srvlog.Error($"[StopWebRTCServiceAsync] Exception, Failed to stop WebRTC service, " +
                    $"mode={mode}, exception={ex.ToString()}");
            }
            finally
            {
                _webRtcLifecycleGate.Release();
            }
        }

        public void SetVideoDevice(string name)
        {
            _videoDevice = name;
        }

        /// <summary>
        /// Changes the mode before SendStartCall, so the start request is made for camera mode.
        /// </summary>
        public void BackToCamera()
        {
            CurrentMode = ServiceMode.Camera;
            SendStartCall();
        }

        /// <summary>
        /// Initialize media sharing content
        /// </summary>
        /// <returns>Whether show main window</returns>
        private bool InitMediaShare()
        {
            if (IsReconnectSameHost == false)
            {
                Log.srvlog.Debug($"[InitMediaShare] !IsReconnectSameHost");

                // Clear previous selected paths
                DialogFileNames?.Clear();
                UrlListBackup?.Clear();

                // init multiselect file paths
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Multiselect = true;
                if (CurrentMode == ServiceMode.Image)
                {
                    openFileDialog.Filter = Config.ImageFilter;
                }
                else if (CurrentMode == ServiceMode.Video)
                {
                    openFileDialog.Filter = Config.VideoFilter;
                }

                if (openFileDialog.ShowDialog() == true)
                {
                    // The selection is stored before any check, so a later reconnect replays this
                    // list.
                    DialogFileNames = openFileDialog.FileNames.ToList();

                    // Under Do Not Disturb, a host that is not the controller may not cast. Both
                    // media toggles are unchecked and a notice is shown.
                    if (DoNotDisturb && !IsController)
                    {
                        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                        mainWindow.ButtonPicture.IsChecked = false;
                        mainWindow.ButtonVideo.IsChecked = false;

                        DialogManager.Register(new Dialog(Properties.Resources.Dialog_Forbid_Cast_Title, Properties.Resources.Dialog_DoNotDisturb_Cast_Description, "OK", false), DialogManager.Type.Others);
                        DialogManager.Dialog.ShowDialog();
                        return false;
                    }

                    if (CurrentMode == ServiceMode.Video)
                    {
                        // Compares the shorter side of each selected file with the shorter side of
                        // the "default" format. For example, a default of 1920x1080 gives 1080: a
                        // 3840x2160 file (2160) is rejected, while a 1080x1920 portrait file
                        // (1080) passes. With no "default" entry nothing is checked, and a file
                        // whose format cannot be read is rejected.
                        if (_filterVideoFormat)
                        {
                            bool isVideoFormatSupported = true;
                            List<string> supportVideos = new List<string>();
                            // Only the chosen files are checked.
                            string[] files = openFileDialog.FileNames;
                            foreach (string file in files)
                            {
                                var videoFormats = _supportVideoFormat.Where(f => f.Codec == "default");
                                if (videoFormats.Any())
                                {
                                    VideoFormat supportFormat = videoFormats.First();
                                    if (_videoFormatChecker.GetVideoFormat(file, out VideoFormat videoFormat))
                                    {
                                        int compareFormat = Math.Min(supportFormat.Width, supportFormat.Height);
                                        int fileFormat = Math.Min(videoFormat.Width, videoFormat.Height);
                                        if (fileFormat > compareFormat)
                                        {
                                            isVideoFormatSupported = false;
                                            supportVideos.Add(System.IO.Path.GetFileName(file));
                                            Log.srvlog.Debug("not support format: " + file + " ");
                                        }
                                    }
                                    else
                                    {
                                        isVideoFormatSupported = false;
                                        supportVideos.Add(System.IO.Path.GetFileName(file));
                                        Log.srvlog.Debug("not found format: " + file + " ");
                                    }
                                }
                            }

                            // One rejected file blocks the whole selection, and the dialog lists
                            // the names of all rejected files.
                            if (!isVideoFormatSupported)
                            {
                                string message = "Videos below are not support.";
                                supportVideos.ForEach(v => message += ("\n" + v));
                                DialogManager.Register(new Dialog("Video", message, "OK", false), DialogManager.Type.Others);
                                DialogManager.Dialog.ShowDialog();

                                return false;
                            }
                        }
                    }

                    // Just Image and Video mode need MediaShareWindow
                    if (CurrentMode == ServiceMode.Image || CurrentMode == ServiceMode.Video)
                    {
                        Log.srvlog.Debug($"Select file in dialog");
                        _mediaShareWindow = new MediaShareWindow(_client, CurrentMode);
                        _mediaShareWindow.Service.IsController = this.IsController;
                        _mediaShareWindow.Service.IsSupportScreenshot = this.IsSupportScreenshot;
                        _mediaShareWindow.Service.CaptureEnabled = this.CaptureEnabled;
                        _mediaShareWindow.Show();
                        _mediaShareWindow.Activate();
                        // Playback starts at index 0 of the selection.
                        _mediaShareWindow.Service.Start(openFileDialog.FileNames.ToList(), 0);

                        return true;
                    }

                    return false;
                }
                else
                {
                    // Unselect imange or video toggle button when cancel file selection
                    MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                    mainWindow.ButtonPicture.IsChecked = false;
                    mainWindow.ButtonVideo.IsChecked = false;
                    return false;
                }
            }
            else
            {
                // Reconnect path: no file dialog is shown, and the stored list decides what is
                // shared again.
                Log.srvlog.Debug($"[InitMediaShare] IsReconnectSameHost: {IsReconnectSameHost}");
                // Select files if restart

                // Check previous selected paths
                if (DialogFileNames == null || DialogFileNames.Count == 0)
                {
                    // If files were deleted during disconnect-and-resume sharing,
                    // then cannot show preview when dialog file name had disappeared
                    CurrentMode = ServiceMode.None;
                    IsReconnectSameHost = false;

                    MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                    mainWindow.ButtonPicture.IsChecked = false;
                    mainWindow.ButtonVideo.IsChecked = false;
                    return false;
                }

                Log.srvlog.Debug($"Select file before PreviewUrl: {_mediaShareWindow.Service.PreviewUrl}");
                // A new window replaces the field, gets the same three flags as the fresh path,
                // and replays the stored list from its first file.
                _mediaShareWindow = new MediaShareWindow(_client, CurrentMode);
                _mediaShareWindow.Service.IsController = this.IsController;
                _mediaShareWindow.Service.IsSupportScreenshot = this.IsSupportScreenshot;
                _mediaShareWindow.Service.CaptureEnabled = this.CaptureEnabled;
                _mediaShareWindow.Show();
                _mediaShareWindow.Activate();
                _mediaShareWindow.Service.Start(DialogFileNames, 0);
                return true;
            }
        }

        /// <summary>
        /// Handles a screenshot reply. Only a callbackId equal to Config.ScreenshotCallbackId that
        /// also carries a url starts a download; anything else shows the failure dialog.
        /// CaptureEnabled is turned back on in every outcome.
        /// </summary>
        private void LoadScreenshot(JsonData json)
        {
            if (int.Parse(json["callbackId"].ToString()) == Config.ScreenshotCallbackId && json.ContainsKey("url"))
            {
                using (WebClient imageClient = new WebClient())
                {
                    // Handling the Completed event for asynchronous download.
                    imageClient.DownloadFileCompleted += (object sender, AsyncCompletedEventArgs args) =>
                    {
                        // Runs when the asynchronous download finishes; re-enables capture, then
                        // shows a success or failure toast depending on args.Error.
                        CaptureEnabled = true;
                        if (args.Error == null)
                        {
                            Toast toast = new Toast(Properties.Resources.Dialog_Screenshot_Success_Description);
                            toast.Show();
                        }
                        else
                        {
                            Toast toast = new Toast(Properties.Resources.Dialog_Screenshot_Fail_Description);
                            toast.Show();
                        }
                    };

                    // Start downloading asynchronously
                    string rawUrl = json["url"].ToString();
                    // With encryption on, the url is decrypted first, and an empty result counts
                    // as a failed screenshot.
                    string raw = IsSupportEncryption ? AesGcmHelper.AESDecrypt(rawUrl) : rawUrl;
                    if (string.IsNullOrEmpty(raw))
                    {
                        Log.srvlog.Error($"[LoadScreenshot] URL decryption failed. Raw: {rawUrl}");
                        CaptureEnabled = true;
                        Toast toast = new Toast(Properties.Resources.Dialog_Screenshot_Fail_Description);
                        toast.Show();
                        return;
                    }

                    // new Uri throws on a string that is not an absolute URI, and this method does
                    // not catch it.
                    Uri uri = new Uri(raw);

                    Log.srvlog.Info($"Download Image: {uri}");
                    if (!System.IO.Directory.Exists(Config.ScreenshotDirectory))
                    {
                        System.IO.Directory.CreateDirectory(Config.ScreenshotDirectory);
                    }
                    // Each file name is built from the local time down to milliseconds in the
                    // configured format, so screenshots taken within the same second still get
                    // different names.
                    imageClient.DownloadFileAsync(uri, Config.ScreenshotDirectory + "\\" + DateTime.Now.ToString("yyyy_MMdd_HHmmss_fff") + Config.ScreenshotFormat);
                };
            }
            else
            {
                // The dialog is made topmost so it appears above the sharing windows.
                CaptureEnabled = true;
                DialogManager.Register(new Dialog(Properties.Resources.Dialog_Screenshot_Fail, Properties.Resources.Dialog_Screenshot_Fail_Description, "OK", false), DialogManager.Type.Others);
                DialogManager.Dialog.Topmost = true;
                DialogManager.Dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Takes ownership of bitmap and disposes it in finally on every path. Only when the user
        /// confirms and CheckHttpUrlReserved passes does it stop the session and hand the preview
        /// image to the webcam window.
        /// </summary>
        private async Task ShowWebcamPreviewAndStopServiceAsync(Bitmap bitmap)
        {
            try
            {
                // The preview uses the webcam window's current rotation, so it matches what was on
                // screen.
                BitmapImage imageSource = Util.BitmapToImageSource(bitmap, _webcamWindow.Rotation);
                WebcamPreview webcamPreview = new WebcamPreview() { ImagePreview = { Source = imageSource } };
                DialogManager.Register(webcamPreview, DialogManager.Type.Others);
                webcamPreview.ShowDialog();
                if ((webcamPreview.DialogResult == true) && CheckHttpUrlReserved())
                {
                    await StopWebRTCServiceAsync(CurrentMode);
                    _webcamWindow.StartCapture(imageSource);
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[ShowWebcamPreviewAndStopServiceAsync] failed, exception: {ex}");
            }
            finally
            {
                bitmap.Dispose();
            }
        }

        /// <summary>
        /// Native callback for ARGB frames. Only Display and Camera modes draw, and only in those
        /// modes is the native buffer returned through DeleteRGBBuffer, provided the session is
        /// still connected.
        /// </summary>
        private unsafe void OnRenderARGBRemote(byte* argb, uint w, uint h)
        {
            if (_webRTCService.RtcMode == ServiceMode.Display || _webRTCService.RtcMode == ServiceMode.Camera)
            {
                switch (_webRTCService.RtcMode)
                {
                    // Display draws through D3D9 when the device is healthy and otherwise falls
                    // back to the WPF bitmap path in UpdateRenderView.
                    case ServiceMode.Display:
                        {
                            NotifyRenderWindowFrameSize((int)w, (int)h);
                            if (_d3d9Service.Status == SharpDX.Result.Ok)
                            {
                                _d3d9Service.DrawFrame((int)w, (int)h, (IntPtr)argb, _renderWindow, _renderWindow.d3dImage, _renderTokenSource.Token);
                            }
                            else
                            {
                                UpdateRenderView(argb, w, h);
                            }
                        }
                        break;
                    case ServiceMode.Camera:
                        // In camera mode nothing is drawn unless the D3D9 device is healthy.
                        if (_d3d9Service.Status == SharpDX.Result.Ok)
                        {
                            // The device is rebuilt when the width or the height differs from the
                            // stored capture size. In that case, the frame that reports the new
                            // size is not drawn.
                            if (w != _captureWidth || h != _captureHeight)
                            {
                                // Dispatcher.Invoke blocks this thread until InitDevice has run on
                                // the UI thread. For example, with the capture size at 640x480, a
                                // 1280x720 frame rebuilds the device and stores 1280x720, and the
                                // next 1280x720 frame is drawn.
                                if (!_d3d9ReInit)
                                {
                                    _d3d9ReInit = true;

                                    Application.Current.Dispatcher.Invoke(
                                        new Action(() =>
                                        {
                                            _d3d9Service.InitDevice((int)w, (int)h);
                                        }));

                                    _captureWidth = (int)w;
                                    _captureHeight = (int)h;
                                    _d3d9ReInit = false;
                                }
                            }
                            else
                            {
                                if (_webcamWindow != null)
                                {
                                    _d3d9Service.DrawFrame((int)w, (int)h, (IntPtr)argb, _webcamWindow, _webcamWindow.d3dImage, _renderTokenSource.Token);
                                }
                            }

                            // One-shot snapshot: copies the current frame into a GDI+ bitmap and
                            // clears the flag, so each request yields a single preview.
                            if (_cameraFlag)
                            {
                                Bitmap bitmap = new Bitmap((int)w, (int)h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                                Rectangle rect = new Rectangle(0, 0, (int)w, (int)h);
                                BitmapData bmpData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, bitmap.PixelFormat);
                                IntPtr sourcePtr = (IntPtr)argb;
                                IntPtr destPtr = bmpData.Scan0;
                                // Source rows are packed at w*4 bytes, while destination rows
                                // advance by the bitmap's Stride. A width of 1280, for example,
                                // copies 5120 bytes per row for h rows.
                                for (int y = 0; y < h; y++)
                                {
                                    SharpDX.Utilities.CopyMemory(destPtr, sourcePtr, (int)(w * 4));
                                    sourcePtr = IntPtr.Add(sourcePtr, (int)w * 4);
                                    destPtr = IntPtr.Add(destPtr, bmpData.Stride);
                                }
                                bitmap.UnlockBits(bmpData);
                                // Ownership of the bitmap passes to
                                // ShowWebcamPreviewAndStopServiceAsync, which disposes it; the
                                // task is not awaited.
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    _ = ShowWebcamPreviewAndStopServiceAsync(bitmap);
                                }));
                                _cameraFlag = false;
                            }
                        }
                        break;
                }

                // Runs after drawing or copying, because the pixels must not be used once the
                // buffer is deleted.
                WebRtcSession session = _webRTCService.GetSession();
                if (session != null && session.IsConnect)
                {
                    session.WebRtc.DeleteRGBBuffer(argb);
                }
            }
        }

        /// <summary>
        /// Native callback for planar frames with a separate stride per plane. Unlike the ARGB path
        /// it does not check the D3D9 status, has no software fallback and returns no buffer; modes
        /// other than Display and Camera are ignored.
        /// </summary>
        private unsafe void OnRenderRemote(byte* y, byte* u, byte* v,
            uint strideY, uint strideU, uint strideV, uint w, uint h)
        {
            switch (_webRTCService.RtcMode)
            {
                case ServiceMode.Display:
                    {
                        NotifyRenderWindowFrameSize((int)w, (int)h);
                        _d3d9Service.DrawFrame((int)w, (int)h, (IntPtr)y, (IntPtr)u, (IntPtr)v, 
                            (int)strideY, (int)strideU, (int)strideV,
                            _renderWindow, _renderWindow.d3dImage, _renderTokenSource.Token);
                    }
                    break;
                case ServiceMode.Camera:
                    {
                        if (_webcamWindow != null)
                        {
                            _d3d9Service.DrawFrame((int)w, (int)h, (IntPtr)y, (IntPtr)u, (IntPtr)v, (int)strideY, (int)strideU, (int)strideV, _webcamWindow, _webcamWindow.d3dImage, _renderTokenSource.Token);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Raw ARGB pixel frame added to the render window buffer
        /// </summary>
        private unsafe void UpdateRenderView(byte* argb, uint w, uint h)
        {
            // The frame is copied here, before OnRenderARGBRemote releases the native buffer, and
            // frozen so that the UI thread can use the copy.
            BitmapSource bitmapSource = Util.FromNativePointer((IntPtr)argb, (int)w, (int)h, 4);
            // Frozen so that a thread other than the one that created the bitmap can read it.
            bitmapSource.Freeze();
            _renderWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                // In debug mode each frame overwrites test.png in the current directory before it
                // is buffered.
                if (Config.debugMode)
                {
                    using (var fileStream = new System.IO.FileStream(Environment.CurrentDirectory + "\\test.png", System.IO.FileMode.Create))
                    {
                        BitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                        encoder.Save(fileStream);
                    }
                }

                _renderWindow.buffer.AddFrame(bitmapSource);
            }));
        }

        /// <summary>
        /// For example, a steady 1920x1080 stream returns here on every frame after the first,
        /// while a switch to 1280x720 posts one update. The window may have closed before the
        /// posted action runs, so it is checked there.
        /// </summary>
        private void NotifyRenderWindowFrameSize(int w, int h)
        {
            if (w == _lastFrameWidth && h == _lastFrameHeight)
            {
                return;
            }

            _lastFrameWidth = w;
            _lastFrameHeight = h;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_renderWindow != null && !_renderWindow.IsClosed)
                {
                    _renderWindow.UpdateFrameSize(w, h);
                }
            }));
        }

        /// <summary>
        /// Capture loop that runs on the calling thread until _isCapturing is cleared and then sets
        /// _captureEnd. Each tick is 1000 / _castFps ms, measured from when the wait ends, so time
        /// spent capturing and pushing lengthens the period. At 30 fps the tick is 33 ms, and the
        /// first frame also waits one tick.
        /// </summary>
        private unsafe void StartCapture()
        {
            DateTimeOffset lastCaptureTime = DateTimeOffset.Now + TimeSpan.FromMilliseconds(1000 / _castFps);
            _isCapturing = true;
            while (_isCapturing)
            {
                DateTimeOffset currentTime = DateTimeOffset.Now;
                // The loop repeats because Thread.Sleep can return before the deadline.
                while (currentTime < lastCaptureTime)
                {
                    Thread.Sleep(lastCaptureTime - currentTime);
                    currentTime = DateTimeOffset.Now;
                }
                lastCaptureTime = currentTime + TimeSpan.FromMilliseconds(1000 / _castFps);

                IntPtr yuvStart = IntPtr.Zero;
                int yuvWidth = 0;
                int yuvHeight = 0;
                int yuvType = 0;
                GCHandle screenHandle = default;
                try
                {
                    // While skipping, each tick signals _captureSkipEvent so SetVideoCapturer can
                    // go ahead; continue still runs the finally block.
                    if (_webRTCService == null || _webRTCService.RtcMode != ServiceMode.Mirror || _captureSkip == true)
                    {
                        _captureSkipEvent.Set();
                        continue;
                    }
                    _captureSkipEvent.Reset();

                    WebRtcSession session = _webRTCService.GetSession();
                    if (session != null && session.IsConnect && session.WebRtc.PeerConnectionActive())
                    {
                        bool needPushFrame = false;
                        // The mode is read once per tick, so a change takes effect on the next
                        // tick.
                        Config.CaptureMode captureMode = Config.captureMode;
                        switch (captureMode)
                        {
                            case Config.CaptureMode.Direct3D:
                                {
                                    // Duplication may be acquired only when the desktop is not
                                    // extended; a returned type of 0 means no new frame.
                                    bool canAcquireDuplicate = !ExtendedDesktop;
                                    lock (_screenCaptureLock)
                                    {
                                        (IntPtr buf, int type) = _d3d11Service.ScreenCapture(canAcquireDuplicate);
                                        if (type != 0)
                                        {
                                            needPushFrame = true;
                                            yuvStart = buf;
                                            yuvType = type;
                                            yuvWidth = _d3d11Service.GetSize().Item1;
                                            yuvHeight = _d3d11Service.GetSize().Item2;
                                        }
                                    }
                                }
                                break;
                            case Config.CaptureMode.GDI:
                                // GDI mode sets the capture size to the screen resolution and pins
                                // a fresh copy of the screen for this tick.
                                _captureWidth = Util.ScreenResolutionWidth;
                                _captureHeight = Util.ScreenResolutionHeight;
                                screenHandle = GCHandle.Alloc(CopyScreen(), GCHandleType.Pinned);
                                yuvStart = screenHandle.AddrOfPinnedObject();
                                break;
                        }

                        // A frame whose size differs from the configured capture size is dropped,
                        // so after a resolution change nothing is pushed until _captureWidth and
                        // _captureHeight match again.
                        if (needPushFrame && _canPushFrame && yuvWidth == _captureWidth && yuvHeight == _captureHeight)
                        {
                            session.WebRtc.SetYuvBuffer((byte*)yuvStart, yuvWidth, yuvHeight, yuvType);
                            session.WebRtc.PushFrame();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop carries on with the next tick.
                    Log.srvlog.Error("Excption: " + ex.Message);
                }
                finally
                {
                    // The GDI screen copy is pinned for this tick only.
                    if (screenHandle.IsAllocated)
                    {
                        screenHandle.Free();
                    }
                }
            }

            _captureEnd.Set();
        }

        /// <summary>
        /// Pushes one frame from a capture picker item. It uses the same skip acknowledgement as
        /// StartCapture, and a stride of 0 means there is no frame to push.
        /// </summary>
        public unsafe void StartCapturePickerItem(IntPtr SpecifiedBufPtr, int SpecifiedStride, int SpecifiedWidth, int SpecifiedHeight)
        {
            IntPtr yuvStart = IntPtr.Zero;
            int yuvWidth = 0;
            int yuvHeight = 0;
            int yuvStride = 0;

            try
            {
                if (_webRTCService == null || _webRTCService.RtcMode != ServiceMode.Mirror || _captureSkip == true)
                {
                    _captureSkipEvent.Set();
                    return;
                }
                _captureSkipEvent.Reset();

                WebRtcSession session = _webRTCService.GetSession();
                if (session != null && session.IsConnect && session.WebRtc.PeerConnectionActive())
                {
                    bool needPushFrame = false;
                    if (SpecifiedStride != 0)
                    {
                        needPushFrame = true;
                        yuvStart = SpecifiedBufPtr;
                        yuvStride = SpecifiedStride;
                        yuvWidth = SpecifiedWidth;
                        yuvHeight = SpecifiedHeight;
                    }

                    if (needPushFrame && _canPushFrame)
                    {
                        // We need update VideoCapturer setting for video rotation (clockwise or counterclockwise).
                        if (yuvWidth != _lastSizeWidth || yuvHeight != _lastSizeHeight || _hostTypeCast || CaptureItem.ItemType != _lastCaptureItemType)
                        {
                            if (CaptureItem.IsWindow)
                            {
                                _webRTCService?.GetSession().WebRtc.SetVideoCapturer((int)(Config.CastResolutionFullWidth * _castRatio),
                                    (int)(Config.CastResolutionFullHeight * _castRatio), 0,
                                    _castFps, _castMinBitrate, _castMaxBitrate);
                                _lastSizeWidth = yuvWidth;
                                _lastSizeHeight = yuvHeight;
                                _hostTypeCast = false;
                            }
                            else
                            {
                                _webRTCService?.GetSession().WebRtc.SetVideoCapturer((int)(Config.CastResolutionFullHeight * _castRatio) * yuvWidth / yuvHeight,
                                    (int)(Config.CastResolutionFullHeight * _castRatio), 0,
                                    _castFps, _castMinBitrate, _castMaxBitrate);
                                _lastSizeWidth = yuvWidth;
                                _lastSizeHeight = yuvHeight;
                                _hostTypeCast = false;
                            }

                            _lastCaptureItemType = CaptureItem.ItemType;
                        }

                        // Here the fourth argument is the item's stride; in StartCapture that
                        // position holds the capture type.
                        session.WebRtc.SetYuvBuffer((byte*)yuvStart, yuvWidth, yuvHeight, yuvStride);
                        session.WebRtc.PushFrame();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and the frame is dropped.
                Log.srvlog.Error("Excption: " + ex.Message);
            }
        }

        private void SetClientCanvas()
        {
            // The canvas is created on the UI thread with the current screenshot flags, and the
            // mouse-down state is reset for it; failures are logged at Info level.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    ClientCanvas = new ClientCanvas(_client);
                    ClientCanvas.IsSupportScreenshot = this.IsSupportScreenshot;
                    ClientCanvas.CaptureEnabled = this.CaptureEnabled;
                    _isMouseDown = false;
                    ClientCanvas.Show();
                }
                catch (Exception ex)
                {
                    Log.srvlog.Info($"[SetClientCanvas] {ex.ToString()}");
                }
            }));
        }

        /// <summary>
        /// Reconfigures the capturer for the camera. It returns at once without a connected
        /// session. Otherwise it raises _captureSkip and waits up to Config.waitTimeOut for a
        /// capture path to acknowledge; on a timeout it returns without reconfiguring.
        /// </summary>
        public async void SetVideoCapturer(bool d3dreset = false)
        {
            if (_webRTCService == null || _webRTCService.GetSession().IsConnect == false)
            {
                return;
            }

            int w = 0;
            int h = 0;
            int rotation = 0;
            _captureSkip = true;
            if (!_captureSkipEvent.WaitOne(Config.waitTimeOut))
            {
                return;
            }

            w = Config.CameraWidth;
            h = Config.CameraHeight;

            // Set rotation for WebcamWindow and webrtc
            System.Windows.Forms.ScreenOrientation vscreenOrentation = System.Windows.Forms.SystemInformation.ScreenOrientation;
            Log.srvlog.Debug($"[SetVideoCapturer] Get screen orientation in camera mode: {vscreenOrentation}");
            // Front camera: 90 and 270 degree screen angles map to the opposite rotation, and the
            // preview is mirrored, on X at 0 and 180 degrees and on Y at 90 and 270.
            if (await IsFrontCameraAsync(_videoDevice))
            {
                Log.srvlog.Debug($"[SetVideoCapturer] {_videoDevice} IsFrontCamera");

                switch (vscreenOrentation)
                {
                    case System.Windows.Forms.ScreenOrientation.Angle0:
                        rotation = 0;
                        break;
                    case System.Windows.Forms.ScreenOrientation.Angle90:
                        rotation = 270;
                        break;
                    case System.Windows.Forms.ScreenOrientation.Angle180:
                        rotation = 180;
                        break;
                    case System.Windows.Forms.ScreenOrientation.Angle270:
                        rotation = 90;
                        break;
                }

                if (_webcamWindow != null)
                {
                    _webcamWindow.Rotation = rotation;
                    if (rotation == 0 || rotation == 180)
                    {
                        _webcamWindow.ScaleX = -1;
                        _webcamWindow.ScaleY = 1;
                    }
                    else
                    {
                        _webcamWindow.ScaleX = 1;
                        _webcamWindow.ScaleY = -1;
                    }
                }
            }
            else
            {
                Log.srvlog.Debug($"[SetVideoCapturer] {_videoDevice} Is NOT FrontCamera");

                // Back camera: the rotation follows the screen angle with no mirroring. A camera
                // that is neither front nor back gets rotation 0.
                if (await IsBackCameraAsync(_videoDevice))
                {
                    Log.srvlog.Debug($"[SetVideoCapturer] {_videoDevice} IsBackCamera");
                    switch (vscreenOrentation)
                    {
                        case System.Windows.Forms.ScreenOrientation.Angle0:
                            rotation = 0;
                            break;
                        case System.Windows.Forms.ScreenOrientation.Angle90:
                            rotation = 90;
                            break;
                        case System.Windows.Forms.ScreenOrientation.Angle180:
                            rotation = 180;
                            break;
                        case System.Windows.Forms.ScreenOrientation.Angle270:
                            rotation = 270;
                            break;
                    }
                }
                else
                {
                    rotation = 0;
                }

                if (_webcamWindow != null)
                {
                    _webcamWindow.Rotation = rotation;
                    _webcamWindow.ScaleX = 1;
                    _webcamWindow.ScaleY = 1;
                }
            }

            // The capture width comes from the camera's aspect ratio. For example, 1280x720 with a
            // full height of 1080 and a ratio of 1 gives 1080*1280/720 = 1920; a ratio of 0.5
            // gives 540*1280/720 = 960. The stored capture size is what OnRenderARGBRemote
            // compares incoming frames against.
            if (_canPushFrame && w > 0 && h > 0)
            {
                _webRTCService?.GetSession().WebRtc.SetVideoCapturer((int)(Config.CastResolutionFullHeight * _castRatio) * w / h, (int)(Config.CastResolutionFullHeight * _castRatio),
                    rotation,
                    _castFps, _castMinBitrate, _castMaxBitrate);
                _webRTCService?.GetSession().WebRtc.SetVideoTrackEnabled(true);
                _captureWidth = w;
                _captureHeight = h;
            }

            // Clearing the flag lets capture paths push frames again after the reconfiguration.
            _captureSkip = false;
        }

        /// <summary>
        /// Has effect only while mirror capture is running; frames are then dropped until
        /// ResumeCapture.
        /// </summary>
        public void SkipCapture()
        {
            if (CurrentMode == ServiceMode.Mirror && _isCapturing == true)
            {
                _captureSkip = true;
            }
        }

        /// <summary>
        /// IsResumeCapture is true only while the output is reset. The reset happens before
        /// skipping ends, so the first frame afterwards comes from the fresh output.
        /// </summary>
        public void ResumeCapture()
        {
            IsResumeCapture = true;
            if (CurrentMode == ServiceMode.Mirror && _isCapturing == true)
            {
                _d3d11Service.ResetOutput(ExtendedDesktop);
                _captureSkip = false;
            }
            IsResumeCapture = false;
        }

        /// <summary>
        /// Copies _captureWidth x _captureHeight pixels from the screen's top-left corner and
        /// scales them to the primary screen size that SystemParameters reports. For example, a
        /// 2560x1440 capture with a reported 1280x720 screen scales by 0.5 on each axis.
        /// </summary>
        private byte[] CopyScreen()
        {
            int width = (int)SystemParameters.PrimaryScreenWidth;
            int height = (int)SystemParameters.PrimaryScreenHeight;

            double scaleX = (double)width / _captureWidth;
            double scaleY = (double)height / _captureHeight;
            Log.srvlog.Info($"CopyScreen: scaleX: {scaleX}, scaleY: {scaleY}");

            using (Bitmap bmp = new Bitmap(_captureWidth, _captureHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(0, 0, 0, 0, new System.Drawing.Size(_captureWidth, _captureHeight));
                    // GetHbitmap creates a separate GDI handle that the using blocks do not free.
                    IntPtr hBitmap = bmp.GetHbitmap();

                    // Release the GDI bitmap handle in all cases
                    try
                    {
                        // Settings to desirable resolution
                        var bitmapSource =
                            new WriteableBitmap(
                                new TransformedBitmap(
                                    System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero,
                                        Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()), new ScaleTransform(scaleX, scaleY)));

                        // Bytes per line
                        int stride = width * ((bitmapSource.Format.BitsPerPixel + 7) / 8);
                        // Rows are packed with no padding: (BitsPerPixel + 7) / 8 rounds up to
                        // whole bytes, so 32 bits give 4 bytes and a width of 1280 gives a stride
                        // of 5120.
                        byte[] pixels = new byte[height * stride];
                        bitmapSource.CopyPixels(pixels, stride, 0);

                        return pixels;
                    }
                    finally
                    {
                        DeleteObject(hBitmap);
                    }
                }
            }
        }
    }
}
