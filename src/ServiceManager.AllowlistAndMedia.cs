/*
 * Decides whether each newly created or shown window may appear in screen capture, and runs media
 * pipelines: TCP camera and mirror streams, the downstream display mirror, the BYOM virtual camera
 * and microphone, and the local OpenCV camera and microphone feeding WebRTC. The allowlist
 * callback matches a window's owning executable against a locked snapshot and hands the affinity
 * change to Picker on the thread pool, or to the UI dispatcher for this process's own windows.
 * Media Start methods attach a frame or audio callback before connecting to the host. Stop and
 * Disable methods close the manager, cancel the render token or free native buffers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LormeLix.View;
using Makaretu.Dns;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OpenCvSharp;
using SharpDX;
using WebRtc.NET.Utils;
using static System.Net.Mime.MediaTypeNames;
using Application = System.Windows.Application;
using LormeLix.Service;
using System.Net.Http;
using static LormeLix.View.Dialog;
using System.Reflection;
using System.Windows.Media.Media3D;
using LormeLix.Properties;
using Microsoft.Win32;
using Point = System.Windows.Point;
using OpenCvCapturer = LormeLix.Service.OpenCvCapturer;
using static OpenCvSharp.LineIterator;
using TcpClient = System.Net.Sockets.TcpClient;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Panel = System.Windows.Controls.Panel;
using Window = System.Windows.Window;
using Bitmap = System.Drawing.Bitmap;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using static System.Collections.Specialized.BitVector32;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;


namespace LormeLix
{
    public partial class ServiceManager : Notifier
    {
        /// <summary>
        /// Replaced by ReInitWaveIn, which stops and disposes the previous instance first; each
        /// TcpMediaManager receives whichever instance is current when it is built.
        /// </summary>
        private AudioManager _audioManager;
        private Direct3D9Service _d3d9Service;
        private WebcamWindow _webcamWindow;
        private OpenCvCapturer _openCvCapturer;
        private SynchronizeManager _synchronizeManager;
        private TcpMediaManager _tcpMediaManager;
        /// <summary>
        /// Created once with this object and reused across BYOM enable and disable cycles; decoders
        /// and connections are opened and closed per source type.
        /// </summary>
        private ByomManager _byomManager = new ByomManager();
        /// <summary>
        /// Token passed to frame drawing; the camera and sync start paths replace it with a fresh
        /// source and the stop paths cancel it, so each session draws with a token that has not
        /// been cancelled yet.
        /// </summary>
        private CancellationTokenSource _renderTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Set by the webcam window's capture button; the next frame callback copies that frame to
        /// the clipboard and clears the flag, so one click yields one screenshot.
        /// </summary>
        private bool _cameraFlag;
        /// <summary>
        /// Softcam camera handle, created on the first BYOM camera frame and deleted by
        /// DisableByomManager.
        /// </summary>
        private IntPtr _virtualCamera;
        /// <summary>
        /// Native ARGB buffer of width*height*4 bytes for the BYOM preview conversion; it is
        /// reallocated when the frame size changes, and DisableByomManager zeroes it before freeing
        /// it.
        /// </summary>
        private IntPtr _byomArgbBuffer;
        /// <summary>
        /// Native 24-bit buffer of width*height*3 bytes that is sent to the virtual camera; it has
        /// the same lifecycle as _byomArgbBuffer.
        /// </summary>
        private IntPtr _byomBgrBuffer;
        /// <summary>
        /// Size the BYOM buffers were allocated for; it is reset to 0 on disable, so the next frame
        /// forces a fresh allocation.
        /// </summary>
        private int _byomBufferWidth;
        private int _byomBufferHeight;
        // I420 planes of one camera frame received over TCP, sized for the largest camera frame.
        private readonly IntPtr _captureFramePointerY = Marshal.AllocHGlobal(Config.CameraWidth * Config.CameraHeight);
        /// <summary>
        /// Chroma planes are a quarter of the luma plane because I420 subsamples U and V by two in
        /// each direction; for example, 1280x720 gives 921,600 bytes for Y and 230,400 bytes each
        /// for U and V.
        /// </summary>
        private readonly IntPtr _captureFramePointerU = Marshal.AllocHGlobal(Config.CameraWidth * Config.CameraHeight / 4);
        private readonly IntPtr _captureFramePointerV = Marshal.AllocHGlobal(Config.CameraWidth * Config.CameraHeight / 4);

        /// <summary>
        /// Used with GA_ROOT to test whether a window is its own root, that is, a top-level window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// Runs on each window create or show event while the allowlist is enabled and sets the
        /// window's capture exclusion from its owning executable. Unmatched windows are excluded,
        /// while matched ones stay capturable and their ApplicationFrame container is switched to
        /// allow. Windows of this process are decided on the UI thread by their WPF title.
        /// ApplicationFrameHost frames follow the process of the content they host and are excluded
        /// until that content is attached. Affinity changes run on the thread pool, so the hook
        /// returns without waiting for them.
        /// </summary>
        private void AllowlistWinEventProc(
        IntPtr hWinEventHook, uint eventType, IntPtr hWnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            // OBJID_WINDOW together with CHILDID_SELF identifies the window itself rather than one
            // of its accessible parts, so events on sub-objects are ignored.
            const int OBJID_WINDOW = 0;
            const int CHILDID_SELF = 0;
            const uint GA_ROOT = 2u;

            if (eventType != EventObjectCreate &&
                eventType != EventObjectShow)
                return;

            if (idObject != OBJID_WINDOW || idChild != CHILDID_SELF)
                return;
            // Context values are declared before the try, so the catch can log whatever was
            // gathered before a failure.
            string title = string.Empty;
            string className = string.Empty;
            int width = 0, height = 0;
            int pid = 0;
            string exePath = string.Empty;
            try
            {
                // When the allowlist is off, the callback leaves every window's affinity as it is.
                if (!AllowListEnable)
                    return;

                if (hWnd == IntPtr.Zero)
                {
                    Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Ignored due to hWnd is zero.");
                    return;
                }
                // GetAncestor with GA_ROOT returns the window itself only for a top-level window;
                // a child window gets its root instead.
                bool isTopLevelCandidate = GetAncestor(hWnd, GA_ROOT) == hWnd;
                if (!isTopLevelCandidate)
                {
                    // Non-top-level: log for diagnostics; still process (affinity set will skip, but frame fix-up may run).
                    Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Non-top-level window Handle={hWnd}, will still check ApplicationFrame ancestor fix-up.");
                }

                uint pidUint = 0;
                Util.GetWindowThreadProcessId(hWnd, out pidUint);
                pid = (int)pidUint;
                // A zero process id means the owner could not be resolved, so no decision is made
                // for this window.
                if (pid == 0)
                    return;

                int selfPid = Process.GetCurrentProcess().Id;
                bool isSelfPid = pid == selfPid;
                
                StringBuilder classSb = new StringBuilder(256);
                GetClassName(hWnd, classSb, classSb.Capacity);
                className = classSb.ToString();
                
                // Skip GetWindowText for our own process — self windows are handled
                // differently below and the title is not used.
                if (!isSelfPid)
                {
                    StringBuilder titleStringBuilder = new StringBuilder(256);
                    GetWindowText(hWnd, titleStringBuilder, titleStringBuilder.Capacity);
                    title = titleStringBuilder.ToString();
                }

                // Width and height are only used in log lines; they stay 0 when GetWindowRect
                // fails.
                Util.Rect rect;
                if (Util.GetWindowRect(hWnd, out rect))
                {
                    width = rect.Right - rect.Left;
                    height = rect.Bottom - rect.Top;
                }

                // Keep this filter in place to avoid processing clearly invisible helper windows.
                if (!IsWindowVisible(hWnd))
                {
                    Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Filtered (Invisible window) Title=\"{title}\" ClassName=\"{className}\" Handle={hWnd} Size={width}x{height}");
                    return;
                }

                // Resolve the module path of the owning process.
                exePath = WindowHandler.GetProcessExePath(pid);
                if (string.IsNullOrEmpty(exePath))
                {
                    // Protected system process or no read access: no-op.
                    Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Filtered (Empty module path) Title=\"{title}\" ClassName=\"{className}\" Handle={hWnd} PID={pid} Size={width}x{height}");
                    return;
                }
                
                // The file name feeds the ApplicationFrameHost and Explorer checks below, while
                // IsExePathAllowed receives the full path.
                string exeName = System.IO.Path.GetFileName(exePath);
                bool allowed = IsExePathAllowed(exePath);

                if (!allowed)
                {
                    if (isSelfPid)
                    {
                        // Own process: decide by the WPF window title on the UI thread.
                        // Only top-level windows of the current process are handled.
                        if (isTopLevelCandidate)
                        {
                            // Application.Windows and WindowInteropHelper belong to the UI thread,
                            // so the lookup is queued with BeginInvoke; the hook thread does not
                            // wait for the result.
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                Window window = Application.Current.Windows
                                    .OfType<Window>()
                                    .FirstOrDefault(w =>
                                    {
                                        // The handle is read inside try, so a window whose handle
                                        // cannot be obtained simply does not match.
                                        try { return new WindowInteropHelper(w).Handle == hWnd; }
                                        catch { return false; }
                                    });
                                if (window != null)
                                {
                                    string windowTitle = window.Title;
                                    bool isAllow = WindowHandler.IsAllowTitle(windowTitle);
                                    const uint WDA_NONE_LOCAL = 0x00000000u;
                                    const uint WDA_EXCLUDEFROMCAPTURE_LOCAL = 0x00000011u;
                                    // Allowed titles get WDA_NONE, which keeps the window
                                    // capturable; every other title gets WDA_EXCLUDEFROMCAPTURE,
                                    // which hides the window from screen capture while it stays
                                    // visible on the local display.
                                    uint affinity = isAllow ? WDA_NONE_LOCAL : WDA_EXCLUDEFROMCAPTURE_LOCAL;
                                    // Reading the current affinity first skips the set call when
                                    // the window already has the target value.
                                    uint currentAffinity = WindowHandler.GetDisplayAffinity(hWnd);
                                    if (currentAffinity != (int)affinity)
                                    {
                                        bool ok = WindowHandler.SetWindowDisplayAffinityDirect(hWnd, affinity);
                                        Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Self PID (Unmatched) hwnd={hWnd}, title=\"{windowTitle}\", isAllowed={isAllow}, targetAffinity=0x{affinity:X}, result={ok}");
                                    }
                                    else
                                    {
                                        Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Self PID (Unmatched) hwnd={hWnd}, title=\"{windowTitle}\", isAllowed={isAllow}, targetAffinity is the same (0x{affinity:X})");
                                    }
                                }
                                else
                                {
                                    Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Ignored Self PID non-WPF window hwnd={hWnd}");
                                }
                            }), Array.Empty<object>());
                        }
                        else
                        {
                            Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Ignored Self PID non-top-level window hwnd={hWnd}");
                        }
                        return;
                    }

                    // ApplicationFrameHost: the decision follows the process of the hosted content.
                    if (WindowHandler.IsApplicationFrameHostWindow(exeName))
                    {
                        // Only the top-level frame carries the affinity, so child windows of
                        // ApplicationFrameHost are skipped here.
                        if (!isTopLevelCandidate)
                        {
                            Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Ignored non-top-level ApplicationFrameHost window Handle={hWnd}");
                            return;
                        }

                        // The frame's own executable is ApplicationFrameHost, so the allowlist is
                        // checked against the executable of the hosted content process instead.
                        if (WindowHandler.TryFindApplicationFrameContentPid(hWnd, out int contentPid))
                        {
                            string contentExePath = WindowHandler.GetProcessExePath(contentPid);
                            bool contentMatched = IsExePathAllowed(contentExePath);
                            Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: ApplicationFrameHost frame Handle={hWnd} PID={pid} resolved by content PID={contentPid} Module=\"{contentExePath}\" isAllowed={contentMatched}");
                            // A new decision version is issued for this frame handle and carried
                            // into Picker together with the allowed flag.
                            long version = WindowHandler.IssueDecisionVersion(hWnd);
                            Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Deferred (content resolved) frameHWnd={hWnd}, isAllowed={contentMatched}, version={version}");
                            _ = Task.Run(() => Picker.ApplyAllowlistAffinityToApplicationFrameWindow(hWnd, contentMatched, version));
                        }
                        else
                        {
                            // Without attached content the frame is excluded by default; the
                            // matched-content fix-up further down is the path that can later
                            // switch it to allowed.
                            Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Deferred (ApplicationFrameHost content not attached yet) - excluding by default. Title=\"{title}\" ClassName=\"{className}\" Handle={hWnd} PID={pid}");
                            long versionDeferred = WindowHandler.IssueDecisionVersion(hWnd);
                            Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Deferred (fail-closed) frameHWnd={hWnd}, isAllowed=False, version={versionDeferred}");
                            _ = Task.Run(() => Picker.ApplyAllowlistAffinityToApplicationFrameWindow(hWnd, false, versionDeferred));
                        }
                        return;
                    }

                    // Explorer helper windows identified by class name are left untouched, even
                    // though their executable did not match.
                    if (WindowHandler.IsExplorerNoiseWindowByClassName(exeName, className))
                    {
                        Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Ignored Explorer noise window Title=\"{title}\" ClassName=\"{className}\" Handle={hWnd} PID={pid}");
                        return;
                    }

                    Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Unmatched (Excluding window from capture) Title=\"{title}\" ClassName=\"{className}\" Handle={hWnd} PID={pid} Size={width}x{height} Module=\"{exePath}\"");
                    // Display affinity applies to top-level windows, so a child window skips the
                    // direct call and only goes through the frame fix-up below.
                    if (isTopLevelCandidate)
                    {
                        _ = Task.Run(() =>
                        {
                            Picker.ApplyAllowlistToSingleWindow(hWnd, new HashSet<int>());
                        });
                    }
                    else
                    {
                        Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Skipped direct affinity set on non-top-level window Handle={hWnd}");
                    }

                    // Unmatched window: map it to its ApplicationFrame container and
                    // exclude the frame from capture as well.
                    if (WindowHandler.TryGetApplicationFrameAncestor(hWnd, out IntPtr frameHWndUnmatched))
                    {
                        long versionFrameUnmatched = WindowHandler.IssueDecisionVersion(frameHWndUnmatched);
                        Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Unmatched → frame fix-up contentHWnd={hWnd} → frameHWnd={frameHWndUnmatched}, isAllowed=False, version={versionFrameUnmatched}");
                        _ = Task.Run(() => Picker.ApplyAllowlistAffinityToApplicationFrameWindow(frameHWndUnmatched, false, versionFrameUnmatched));
                    }
                }
                else
                {
                    Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Matched (Allowed window) Title=\"{title}\" ClassName=\"{className}\" Handle={hWnd} PID={pid} Size={width}x{height} Module=\"{exePath}\"");

                    // ApplicationFrameHost fix-up: when the content window matches, its
                    // ancestor frame window must allow capture as well.
                    if (!isSelfPid && WindowHandler.TryGetApplicationFrameAncestor(hWnd, out IntPtr frameHWndMatched))
                    {
                        long versionFrameMatched = WindowHandler.IssueDecisionVersion(frameHWndMatched);
                        Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Matched → frame fix-up contentHWnd={hWnd} → frameHWnd={frameHWndMatched}, isAllowed=True, version={versionFrameMatched}");
                        _ = Task.Run(() => Picker.ApplyAllowlistAffinityToApplicationFrameWindow(frameHWndMatched, true, versionFrameMatched));
                    }
                    else if (!isSelfPid)
                    {
                        Log.srvlog.Debug($"[Allowlist] AllowlistWinEventProc: Matched → TryGetApplicationFrameAncestor(contentHWnd={hWnd}) failed, no frame fix-up.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Included module/class in the same format to ensure crash logs are readable
                Log.srvlog.Error($"[Allowlist] AllowlistWinEventProc: error= {ex.Message}. Window context: Title=\"{title}\" ClassName=\"{className}\" Handle={hWnd} PID={pid} Size={width}x{height} Module=\"{exePath}\"");
            }
        }

        /// <summary>
        /// Matches a module path against the allowlist by full path or by file name alone, both
        /// ignoring case, after trimming each entry. Blank entries are skipped, and a null or empty
        /// path never matches. For example, an entry "C:\Apps\viewer.exe" allows a window from
        /// "D:\Tools\viewer.exe" because the file names match. The loop runs over a copy taken
        /// under _allowlistSnapshotLock, so the shared list can be replaced while it iterates.
        /// </summary>
        private bool IsExePathAllowed(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return false;

            string windowExe = Path.GetFileName(exePath);

            List<string> snap;
            lock (_allowlistSnapshotLock)
            {
                snap = new List<string>(_allowlistedExePathsSnapshot);
            }
            foreach (string entry in snap)
            {
                if (string.IsNullOrWhiteSpace(entry))
                    continue;
                string e = entry.Trim();
                if (string.Equals(e, exePath, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(Path.GetFileName(e), windowExe, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;

        }


        /// <summary>
        /// Waits Config.TcpConnectTimeout for the connection, then opens the upstream media stream
        /// for the current mode. Mirror shows ClientCanvas and connects a mirror manager. Camera
        /// shows a WebcamWindow and renders each received I420 frame through Direct3D9. Any other
        /// mode starts nothing.
        /// </summary>
        private async void StartTcpMediaManager()
        {
            //wait for connection established
            await Task.Delay(Config.TcpConnectTimeout);
            // The mode is read after the delay, so a mode change during the wait decides which
            // stream starts.
            ServiceMode mode = CurrentMode;
            switch (mode)
            {
                case ServiceMode.Mirror:

                    // The canvas takes the screenshot and capture settings from this manager
                    // before it is shown.
                    ClientCanvas = new ClientCanvas(_client);
                    ClientCanvas.IsSupportScreenshot = this.IsSupportScreenshot;
                    ClientCanvas.CaptureEnabled = this.CaptureEnabled;

                    ClientCanvas.Show();

                    _tcpMediaManager = new TcpMediaManager(ServiceMode.Mirror, _audioManager);
                    _tcpMediaManager.Connect(_client.hostIP);

                    break;
                case ServiceMode.Camera:
                    // A fresh token source keeps a cancellation from an earlier camera session
                    // from reaching the drawing in this one.
                    _renderTokenSource = new CancellationTokenSource();
                    _webcamWindow = new WebcamWindow(_client);
                    _webcamWindow.IsSupportScreenshot = this.IsSupportScreenshot;
                    _webcamWindow.ButtonCapture.Click += (o, e) =>
                    {
                        _cameraFlag = true;
                    };
                    _webcamWindow.Show();
                    _webcamWindow.Activate();
                    // Captured by the frame callback, so the Direct3D device is initialised once,
                    // on the first frame, with that frame's size.
                    bool d3dinit = false;

                    
                    _tcpMediaManager = new TcpMediaManager(ServiceMode.Camera, _audioManager);
                    _tcpMediaManager.CaptureCallback += (IntPtr y, IntPtr u, IntPtr v, int strideY, int strideU, int strideV, int width, int height) =>
                    {

                        // Plane copies take stride times rows, and U and V have half the rows of
                        // Y; for example, strideY 1280 and height 720 copy 921,600 bytes of Y, and
                        // strideU 640 copies 230,400 bytes of U.
                        SharpDX.Utilities.CopyMemory(_captureFramePointerY, y, strideY * height);
                        SharpDX.Utilities.CopyMemory(_captureFramePointerU, u, strideU * height / 2);
                        SharpDX.Utilities.CopyMemory(_captureFramePointerV, v, strideV * height / 2);

                        if (!d3dinit)
                        {
                            _d3d9Service.InitDevice(width, height);
                            _d3d9Service.SetOffscreenFormat(false);
                            d3dinit = true;
                        }
                        // Draws from _d3d9Service.CapturePointer and passes the render token that
                        // StopTcpMediaManager cancels.
                        _d3d9Service.DrawFrame(width, height, _d3d9Service.CapturePointer, _webcamWindow, _webcamWindow.d3dImage, _renderTokenSource.Token);
                        if (_cameraFlag)
                        {
                            // Rows are copied one at a time, advancing the source by width*4 and
                            // the destination by bmpData.Stride, so the copy follows each buffer's
                            // own row layout; the clipboard is then set on the UI thread.
                            Bitmap sshot = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                            var rect = new System.Drawing.Rectangle(0, 0, width, height);
                            var bmpData = sshot.LockBits(rect, ImageLockMode.WriteOnly, sshot.PixelFormat);
                            int stride = width * 4;
                            IntPtr srcPtr = _d3d9Service.CapturePointer;
                            IntPtr destPtr = bmpData.Scan0;
                            for (int i = 0; i < height; i++)
                            {
                                Utilities.CopyMemory(destPtr, srcPtr, stride);
                                srcPtr = IntPtr.Add(srcPtr, stride);
                                destPtr = IntPtr.Add(destPtr, bmpData.Stride);
                            }
                            sshot.UnlockBits(bmpData);
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                Clipboard.SetDataObject(Util.BitmapToImageSource(sshot, 0));
                            }), Array.Empty<object>());
                            this._cameraFlag = false;
                        }


                    };
                    // Connect comes after CaptureCallback is attached, so no frame arrives without
                    // a handler.
                    _tcpMediaManager.Connect(_client.hostIP);
                    break;
                default:
                    break;
            }

        }
        /// <summary>
        /// Closes the upstream stream of the current mode and asks the peer to stop it with the
        /// "up" stop command. Camera mode also cancels the render token used by DrawFrame. Other
        /// modes send nothing.
        /// </summary>
        public void StopTcpMediaManager()
        {
            ServiceMode mode = CurrentMode;
            switch (mode)
            {
                case ServiceMode.Mirror:
                    _tcpMediaManager?.Close();
                    _client.Send(new JsonFactory().GetStopCallTcpJson("up"), SocketClientService.InfoType.Command);
                    break;
                case ServiceMode.Camera:
                    _tcpMediaManager?.Close();
                    _renderTokenSource.Cancel();
                    _client.Send(new JsonFactory().GetStopCallTcpJson("up"), SocketClientService.InfoType.Command);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Starts the downstream display mirror. The previous SynchronizeManager is closed and its
        /// render token cancelled before a new manager and token are created. Each decoded I420
        /// frame is converted to ARGB and drawn asynchronously into _renderWindow.
        /// </summary>
        private unsafe void StartTcpSynchronizeManager()
        {
            _synchronizeManager?.CloseTcpClient();
            _renderTokenSource?.Cancel();
            _renderTokenSource = new CancellationTokenSource();
            _synchronizeManager = new SynchronizeManager();

            _synchronizeManager.DecoderCallback += (IntPtr y, IntPtr u, IntPtr v, int strideY, int strideU, int strideV, int width, int height) =>
            {
                // Only render while the display mirror is active and the render window is open.
                if (CurrentMode != ServiceMode.Display || !Config.TcpMirrorDownEnabled
                    || _renderWindow is null || _renderWindow.IsClosed)
                {
                    return;
                }

                // When the frame size differs from the last known size, the Direct3D device is
                // recreated through Invoke, which blocks the decoder thread until the UI thread
                // has finished it.
                if (width != _lastFrameWidth || height != _lastFrameHeight)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _d3d9Service.InitDevice(width, height);
                        _d3d9Service.SetOffscreenFormat(true);
                    });
                }

                NotifyRenderWindowFrameSize(width, height);

                // ARGB buffer with a row stride of width*4; for example, 1920x1080 needs 8,294,400
                // bytes.
                var pargb = Marshal.AllocHGlobal(width * height * 4);
                Lennox.LibYuvSharp.LibYuv.I420ToARGB((byte*)y, strideY, (byte*)u, strideU, (byte*)v, strideV, (byte*)pargb, width * 4, width, height);
                _d3d9Service.DrawFrameAsyc(width, height, pargb, _renderWindow, _renderWindow.d3dImage);
            };
            // Connects only after the decoder callback is attached, so the first decoded frame
            // already has a handler.
            _synchronizeManager.Connect(_client.hostIP, Config.WebSocketPort);

        }
        /// <summary>
        /// Closes the downstream stream, cancels the render token and asks the peer to stop it with
        /// the "down" stop command.
        /// </summary>
        public void StopTcpSynchronizeManager()
        {
            _synchronizeManager?.CloseTcpClient();
            _renderTokenSource.Cancel();
            var msg = new JsonFactory().GetStopCallTcpJson("down");
            _client.Send(msg, SocketClientService.InfoType.Command);
        }
        /// <summary>
        /// Only sends the BYOM start command; no media connection is opened here.
        /// </summary>
        public void StartByomManager()
        {
            var msg = new JsonFactory().GetByomStartJson();
            _client.Send(msg, SocketClientService.InfoType.Command);
        }

        /// <summary>
        /// BYOM needs both the virtual audio device and the Softcam filter registered under
        /// Config.CLSID. If either is missing, an active BYOM item is switched off and the peer is
        /// told to stop, then the install dialog is shown modally. Returns false in that case and
        /// true otherwise.
        /// </summary>
        public bool CheckPermissions()
        {
            bool isInstalled = Util.IsVirtualAudioInstalled();
            bool isRegistered = Util.IsSoftcamRegistered(Config.CLSID);

            if (!isInstalled || !isRegistered)
            {
                if (ByomItem.IsActive)
                {
                    ByomItem.IsActive = false;
                    var msg = new JsonFactory().GetByomStopJson();
                    _client.Send(msg, SocketClientService.InfoType.Command);
                }

                DialogManager.Register(new Dialog(Resources.Dialog_Byom_Install_Title, Resources.Dialog_Byom_Install_Description, "OK", false), DialogManager.Type.Others);
                DialogManager.Dialog.ShowDialog();
                return false;
            }
            return true;
        }
        /// <summary>
        /// For Microphone, creates the decoder and connects to the audio port. For Camera,
        /// MainWindow's ByomPreviewImage is required, otherwise it returns without connecting, and
        /// each decoded frame then feeds both the on-screen preview and the Softcam virtual camera.
        /// </summary>
        public unsafe void EnableByomManager(ByomManager.ByomSourceType sourceType)
        {
            if (sourceType == ByomManager.ByomSourceType.Microphone)
            {
                _byomManager.CreateDecoder(sourceType);
                _byomManager.Connect(sourceType, _client.hostIP, Config.ByomAudioWebSocketPort);
            }
            else if (sourceType == ByomManager.ByomSourceType.Camera)
            {
                // Captured by the callback: the virtual camera is created on the first frame,
                // using that frame's size at 30 frames per second.
                bool isFirstFrame = true;

                var mainWindow = Application.Current.MainWindow as MainWindow;
                var image = mainWindow?.ByomPreviewImage;
                if (mainWindow == null || image == null)
                {
                    Log.srvlog.Debug("mainWindow or mainWindow.ByomPreviewImage NOT init");
                    return;
                }
                // Captured by the callback but only read and replaced inside the dispatched
                // updates, which run on the UI thread.
                WriteableBitmap? writeableBitmap = null;
                _byomManager.CreateDecoder(sourceType);
                _byomManager.DecoderCallback += (IntPtr y, IntPtr u, IntPtr v, int strideY, int strideU, int strideV, int width, int height) =>
                {
                    if (isFirstFrame)
                    {
                        _virtualCamera = SoftcamAPI.scCreateCamera(width, height, 30f);
                        isFirstFrame = false;
                    }

                    int pixelSize = width * height * 4;
                    // Buffers are reallocated only on a size change; for example, 1280x720 needs
                    // 3,686,400 bytes for ARGB and 2,764,800 bytes for the 24-bit buffer.
                    if (_byomBufferWidth != width || _byomBufferHeight != height)
                    {
                        if (_byomArgbBuffer != IntPtr.Zero)
                            Marshal.FreeHGlobal(_byomArgbBuffer);
                        if (_byomBgrBuffer != IntPtr.Zero)
                            Marshal.FreeHGlobal(_byomBgrBuffer);
                        _byomArgbBuffer = Marshal.AllocHGlobal(pixelSize);
                        _byomBgrBuffer = Marshal.AllocHGlobal(width * height * 3);
                        _byomBufferWidth = width;
                        _byomBufferHeight = height;
                    }

                    // Covers pointers that DisableByomManager zeroed on another thread after the
                    // size check above; such a frame is dropped.
                    if (_byomArgbBuffer == IntPtr.Zero || _byomBgrBuffer == IntPtr.Zero)
                    {
                        Log.srvlog.Debug("[EnableByomManager] buffer already released, skipping frame");
                        return;
                    }

                    Lennox.LibYuvSharp.LibYuv.I420ToARGB((byte*)y, strideY, (byte*)u, strideU, (byte*)v, strideV, (byte*)_byomArgbBuffer, width * 4, width, height);

                    // The UI thread reads a managed copy, not the native buffer.
                    // DisableByomManager may free the native buffer before the dispatcher runs.
                    // Each frame gets its own copy, so a later frame neither overwrites nor
                    // resizes the one a queued update reads.
                    byte[] pixelBuffer = new byte[pixelSize];
                    Marshal.Copy(_byomArgbBuffer, pixelBuffer, 0, pixelSize);

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // The bitmap is recreated and attached to the Image when it is missing
                            // or the frame size changed; Bgra32 matches LibYuv's ARGB byte order
                            // in memory.
                            if (writeableBitmap == null || writeableBitmap.PixelWidth != width || writeableBitmap.PixelHeight != height)
                            {
                                writeableBitmap = new WriteableBitmap(width, height, 96.0, 96.0, PixelFormats.Bgra32, null);
                                image.Source = writeableBitmap;
                            }

                            writeableBitmap.Lock();
                            writeableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixelBuffer, width * 4, 0);
                            writeableBitmap.Unlock();
                        }
                        catch (Exception e)
                        {
                            Log.srvlog.Error($"[EnableByomManager] WriteableBitmap update error: {e}");
                        }
                    }));
                    if (!isFirstFrame)
                    {
                        // LibYuv's RGB24 packs B, G, R per pixel at width*3 bytes per row, which
                        // is the layout of the buffer handed to Softcam.
                        Lennox.LibYuvSharp.LibYuv.I420ToRGB24((byte*)y, strideY, (byte*)u, strideU, (byte*)v, strideV, (byte*)_byomBgrBuffer, width * 3, width, height);
                        SoftcamAPI.scSendFrame(_virtualCamera, _byomBgrBuffer);
                    }



                };
                // Connects after the callback is attached, so the first decoded frame creates the
                // virtual camera.
                _byomManager.Connect(sourceType, _client.hostIP, Config.ByomVideoWebSocketPort);

            }
        }
        /// <summary>
        /// Closes the connection for the given source. For Camera, it copies the buffer pointers
        /// and then clears the fields and sizes before freeing the copies, so the decoder
        /// callback's zero check skips later frames. It then deletes the virtual camera.
        /// </summary>
        public void DisableByomManager(ByomManager.ByomSourceType sourceType)
        {
            _byomManager?.CloseTcpClient(sourceType);
            if (sourceType == ByomManager.ByomSourceType.Camera)
            {
                var argbPtr = _byomArgbBuffer;
                var bgrPtr = _byomBgrBuffer;
                _byomArgbBuffer = IntPtr.Zero;
                _byomBgrBuffer = IntPtr.Zero;
                _byomBufferWidth = 0;
                _byomBufferHeight = 0;
                if (argbPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(argbPtr);
                if (bgrPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(bgrPtr);
                SoftcamAPI.scDeleteCamera(_virtualCamera);
            }
        }
        /// <summary>
        /// Sends a refresh command naming the stream, "audio" or "camera"; other source types send
        /// nothing.
        /// </summary>
        public void RefreshByomManager(ByomManager.ByomSourceType sourceType)
        {
            if (sourceType == ByomManager.ByomSourceType.Microphone)
            {
                var msg = new JsonFactory().GetByomRefreshJson("audio");
                _client.Send(msg, SocketClientService.InfoType.Command);
            }
            else if (sourceType == ByomManager.ByomSourceType.Camera)
            {
                var msg = new JsonFactory().GetByomRefreshJson("camera");
                _client.Send(msg, SocketClientService.InfoType.Command);
            }
        }
        /// <summary>
        /// Mute and unmute act on BYOM audio output only and do nothing when _byomManager is null.
        /// </summary>
        public void MuteByomManager()
        {
            _byomManager?.MuteAudioOutput();
        }
        public void UnMuteByomManager()
        {
            _byomManager?.UnmuteAudioOutput();
        }

        /// <summary>
        /// Starts the local OpenCV camera. A webcam window is created only when none exists; it is
        /// mirrored horizontally with ScaleX -1, and its Closed handler clears the field so the
        /// next call builds a new one. Clearing _d3d9ReInit makes OpenCvArgbCallback recreate the
        /// Direct3D device from the next frame's size. The capturer starts on the thread pool.
        /// </summary>
        private async void StartOpenCvCamera()
        {
            _renderTokenSource = new CancellationTokenSource();
            if (_webcamWindow == null)
            {
                _webcamWindow = new WebcamWindow(_client);
                _webcamWindow.IsSupportScreenshot = this.IsSupportScreenshot;
                _webcamWindow.ButtonCapture.Click += (o, e) =>
                {
                    _cameraFlag = true;
                };
                _webcamWindow.Closed += (o, e) =>
                {
                    _webcamWindow = null;
                };
                _webcamWindow.Rotation = 0;
                _webcamWindow.ScaleX = -1;
                _webcamWindow.ScaleY = 1;
                _webcamWindow.Show();
                _webcamWindow.Activate();
            }

            _d3d9ReInit = false;

            await Task.Run(() =>
            {
                //ARGB will covert in callback OpenCvArgbCallback
                _openCvCapturer.Start();
            });


        }

        /// <summary>
        /// Replaces the capturer for the selected camera at _castFps. The callback is detached
        /// before Stop, so the old capturer no longer reaches OpenCvArgbCallback. It is re-attached
        /// and capture restarted only when InitializeAsync reports the camera available, and that
        /// availability is returned.
        /// </summary>
        public async Task<bool> ReInitOpenCv()
        {
            _openCvCapturer.ArgbCallback -= OpenCvArgbCallback;
            _openCvCapturer.Stop();
            _openCvCapturer = new OpenCvCapturer(_castFps, SelectCamera.Index);
            bool available = await _openCvCapturer.InitializeAsync();
            
            // Update UI visibility based on camera availability
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_webcamWindow?.CameraCanNotRead != null)
                {
                    _webcamWindow.CameraCanNotRead.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
                    _webcamWindow.WebcamImage.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
                    Log.srvlog.Debug($"[ReInitOpenCv] _openCvCapturer.IsAvailable={available}");
                }
            });
            
            // Only subscribe to callback if camera is available
            if (available)
            {
                _openCvCapturer.ArgbCallback += OpenCvArgbCallback;
                await Task.Run(() =>
                {
                    //ARGB will covert in callback OpenCvArgbCallback
                    _openCvCapturer.Start();
                });
            }
            return available;
                  
            
        }
        /// <summary>
        /// Replaces microphone capture with the given device index. Recorded bytes are cut into
        /// frames of Config.FrameSamples * Config.SampleSize bytes and pushed to the WebRTC
        /// session. A tail shorter than one frame is kept in PreviousData and prepended to the next
        /// buffer.
        /// </summary>
        public unsafe void ReInitWaveIn(int index)
        {
            _audioManager.StopRecording();
            _audioManager.Dispose();
            Log.srvlog.Info($"[ReInitWaveIn] try to AudioManager index: {index} Name: {SelectMic.Name} Index: {SelectMic.Index}");
            Config.enableAudio = true;
            _audioManager = new AudioManager(AudioManager.Mode.Mic, index);
            _audioManager.DataAvailable += (s, a) =>
            {
                // With leftover bytes, the new buffer is appended to them. For example, with
                // 960-byte frames, 80 leftover bytes and 1,920 recorded, 2,000 bytes are
                // available: the frames at 0 and 960 are pushed and the 80 bytes from 1,920 on are
                // kept.
                var joinedBytes = _audioManager.PreviousData.Length == 0 ? a.Buffer : _audioManager.PreviousData.Concat(a.Buffer).ToArray();
                // fixed pins the joined array, so the frame pointers stay valid while PushAudio
                // reads them.
                fixed (byte* ptr = joinedBytes)
                {
                    int dataLength = _audioManager.PreviousData.Length + a.BytesRecorded;
                    for (int i = 0; i < dataLength; i += Config.FrameSamples * Config.SampleSize)
                    {
                        if (i + Config.FrameSamples * Config.SampleSize > dataLength)
                        {
                            _audioManager.PreviousData = new byte[dataLength - i];
                            Array.Copy(joinedBytes, i, _audioManager.PreviousData, 0, dataLength - i);
                            return;
                        }

                        _webRTCService.GetSession().WebRtc.PushAudio((void*)(ptr + i), Config.BitsPerSample, Config.SampleRate, (ulong)Config.Channels, (ulong)Config.FrameSamples);


                    }
                    // Reached only when the data splits into whole frames; the old tail has then
                    // been consumed, so it is cleared.
                    if (_audioManager.PreviousData.Length != 0)
                    {
                        _audioManager.PreviousData = new byte[] { };
                    }

                }

            };
            // Recording starts only after DataAvailable is attached.
            _audioManager.StartRecording();
            
        }

        /// <summary>
        /// Per-frame handler of the OpenCV capturer. When _captureSkip is set, the frame is dropped
        /// and _captureSkipEvent is signalled. Otherwise the event is reset, and the frame is
        /// pushed to WebRTC when the peer connection is active and _canPushFrame allows it. It is
        /// then drawn through Direct3D9 and, on request, copied to the clipboard.
        /// </summary>
        private unsafe void OpenCvArgbCallback(IntPtr argb, int stride, int width, int height)
        {

            if (_captureSkip)
            {
                _captureSkipEvent.Set();
                return;
            }
            _captureSkipEvent.Reset();

            var session = _webRTCService.GetSession();
            if (session != null && session.IsConnect && session.WebRtc.PeerConnectionActive() && _canPushFrame)
            {
                session.WebRtc.SetYuvBuffer((byte*)argb, width, height, stride);
                session.WebRtc.PushFrame();
            }
            // The first frame after _d3d9ReInit is cleared only initialises the device on the UI
            // thread and is not drawn; later frames are drawn.
            if (!_d3d9ReInit)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _d3d9Service.InitDevice(width, height);
                    _d3d9Service.SetOffscreenFormat(false);
                    _d3d9ReInit = true;
                });
            }
            else
            {
                _d3d9Service.DrawFrame(width, height, argb, _webcamWindow, _webcamWindow.d3dImage, _renderTokenSource.Token);
            }
            if (_cameraFlag)
            {
                // Rows are copied one by one, advancing the source by stride and the destination
                // by bmpData.Stride, so differing row layouts of the two buffers are respected.
                Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, width, height);
                BitmapData bmpData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, bitmap.PixelFormat);

                IntPtr srcPtr = argb;
                IntPtr destPtr = bmpData.Scan0;
                for (int i = 0; i < height; i++)
                {
                    Utilities.CopyMemory(destPtr, srcPtr, stride);
                    srcPtr = IntPtr.Add(srcPtr, stride);
                    destPtr = IntPtr.Add(destPtr, bmpData.Stride);
                }

                bitmap.UnlockBits(bmpData);
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Clipboard.SetDataObject(Util.BitmapToImageSource(bitmap, 0));
                }), Array.Empty<object>());
                _cameraFlag = false;
                
            }
        }

        /// <summary>
        /// Converts raw PCM in the given format to 16-bit mono at Config.SampleRate. Samples are
        /// read as floats, resampled with WDL and converted back to 16-bit, then the two channels
        /// are mixed at half volume each. A zero length returns an empty array. The stereo-to-mono
        /// stage expects a two-channel source.
        /// </summary>
        public byte[] Convert16BitsMono(byte[] input, int length, WaveFormat format)
        {
            if (length == 0)
            {
                return new byte[0];
            }
            using MemoryStream memoryStream = new MemoryStream(input, 0, length);
            using RawSourceWaveStream sourceStream = new RawSourceWaveStream(memoryStream, format);
            var provider = new StereoToMonoProvider16(
                        new SampleToWaveProvider16(
                        new WdlResamplingSampleProvider(
                        new WaveToSampleProvider(sourceStream),
                        Config.SampleRate)))
            {
                RightVolume = 0.5f,
                LeftVolume = 0.5f
            };
            // Scratch buffer of the input length. The provider is drained in chunks until Read
            // returns 0, and the output length follows the conversion: 48 kHz 16-bit stereo
            // resampled to 16 kHz mono comes out a sixth as long.
            var bytes = new byte[length];
            using MemoryStream ms = new MemoryStream();
            int read;

            while ((read = provider.Read(bytes.AsSpan(0, length))) > 0)
            {
                ms.Write(bytes, 0, read);
            }
            return ms.ToArray();
        }
    }
}
