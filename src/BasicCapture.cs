/*
 * Captures a window or display through Windows.Graphics.Capture and hands each frame's
 * CPU-readable BGRA pixels to the service manager. The constructor builds a two-buffer frame pool
 * and a session and starts a dispatcher timer; StartCapture must then be called before frames
 * arrive. OnFrameArrived limits frames to one per Interval and copies each accepted frame into a
 * staging texture, padded to 16:9 and centred for a window. It keeps that texture mapped and
 * pushes it on. While no new frame comes, the timer resends the last mapped frame, and _frameLock
 * keeps that frame from being unmapped while it is read.
 */
using System;
using System.Windows.Threading;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using SharpDX.DXGI;
using DirectXPixelFormat = Windows.Graphics.DirectX.DirectXPixelFormat;
using WebRtc.NET.Utils;
using SharpDX.Direct3D11;
using System.Windows.Media.Effects;


namespace LormeLix
{
    public partial class BasicCapture : IDisposable
    {
        private GraphicsCaptureItem item;
        private Direct3D11CaptureFramePool framePool;
        private GraphicsCaptureSession session;
        /// <summary>
        /// Content size of the last accepted frame; it starts at 0x0, so the first frame always
        /// takes the resize path.
        /// </summary>
        private SizeInt32 lastSize;
        /// <summary>
        /// Size of the staging texture and of every frame handed on; for a window it is the content
        /// size padded to 16:9.
        /// </summary>
        private int targetWidth;
        private int targetHeight;

        /// <summary>
        /// Offset at which a window frame is copied into the padded target, which centres it.
        /// </summary>
        private int x;
        private int y;

        private IDirect3DDevice device;
        private SharpDX.Direct3D11.Device d3dDevice;
        private Texture2D screenTexture;
        private Texture2DDescription textureDesc;
        /// <summary>
        /// Mapping of the current staging texture; its pointer stays valid only until the next
        /// accepted frame unmaps it.
        /// </summary>
        private SharpDX.DataBox mapSource;
        /// <summary>
        /// Mapping the timer resends; a default value counts as empty, and then nothing is resent.
        /// </summary>
        private SharpDX.DataBox previousData;
        // Guards previousData and the mapped texture behind it between the frame thread and the
        // resend timer.
        private readonly object _frameLock = new object();
        private ServiceManager _manager;
        /// <summary>
        /// Time of the last accepted frame; MinValue lets the first frame pass the rate limit.
        /// </summary>
        private DateTime lastFrameTime;
        /// <summary>
        /// Minimum spacing between accepted frames and also the timer period; SetTimerInterval must
        /// be called to push a new value into the timer.
        /// </summary>
        public TimeSpan Interval { set; get; }
        private DispatcherTimer onFrameTimer;
        public BasicCapture(IDirect3DDevice d, GraphicsCaptureItem i, int castFps)
        {
            this.lastFrameTime = DateTime.MinValue;
            this.item = i;
            this.device = d;
            this.d3dDevice = Direct3D11Helper.CreateSharpDXDevice(this.device);
            // castFps must be positive; integer division truncates, so 30 fps gives 33 ms.
            this.Interval = TimeSpan.FromMilliseconds(1000 / castFps);
            // Requires the main window to be a MainWindow whose DataContext is a ServiceManager;
            // otherwise _manager is null and the CaptureItem check below throws.
            _manager = (System.Windows.Application.Current.MainWindow as MainWindow).DataContext as ServiceManager;

            this.onFrameTimer = new DispatcherTimer();
            this.onFrameTimer.Interval = this.Interval;
            this.onFrameTimer.Tick += OnFrameTimer_Tick;
            this.onFrameTimer.Start();

            // bugfix Win11 22H2
            // if use window capture, unable to record current capture window which call CreateFreeThreaded
            // we could use Create instead
            if (_manager.CaptureItem.IsWindow && LormeLix.Service.SystemDeviceInfo.GetWindowsCodenamed() == "22H2")
            {
                this.framePool = Direct3D11CaptureFramePool.Create(this.device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, i.Size);
                Log.srvlog.Info("[BasicCapture] use Direct3D11CaptureFramePool.Create");
            }
            else
            {
                this.framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(this.device, DirectXPixelFormat.B8G8R8A8UIntNormalized,2, i.Size);
                Log.srvlog.Info("[BasicCapture] use Direct3D11CaptureFramePool.CreateFreeThreaded");
            }

            // The session exists from here, but nothing is captured until StartCapture.
            this.session = this.framePool.CreateCaptureSession(i);
            this.framePool.FrameArrived += OnFrameArrived;
        }

        /// <summary>
        /// Resends the last mapped frame whenever a full Interval passes without a new frame
        /// resetting the timer, so the receiver keeps getting frames from a static source;
        /// exceptions are logged and swallowed.
        /// </summary>
        void OnFrameTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                lock (_frameLock)
                {
                    if (!previousData.IsEmpty)
                    {
                        _manager.StartCapturePickerItem(previousData.DataPointer, previousData.RowPitch, targetWidth, targetHeight);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("[OnFrameTimer_Tick] OnFrameTimer_Tick msg: " + ex.ToString());
            }
        }

        public void StartCapture()
        {
            this.session.StartCapture();
        }

        void ResetTimer()
        {
            // Turning the timer off and on restarts its countdown, so a tick fires only after a
            // full Interval with no frame.
            this.onFrameTimer.IsEnabled = false;
            this.onFrameTimer.IsEnabled = true;
        }

        public void SetTimerInterval()
        {
            // Only the timer needs this push; the rate check in OnFrameArrived reads Interval
            // directly.
            this.onFrameTimer.Interval = Interval;
        }

        private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
        {
            // Reset even for frames that are dropped below, because any arriving frame shows the
            // source is live.
            ResetTimer();
            bool resize = false;
            var now = DateTime.Now;
            // A frame arriving sooner than Interval after the last accepted one is taken and
            // disposed at once, so the pool's two buffers keep cycling.
            if ((now - lastFrameTime).TotalMilliseconds < Interval.TotalMilliseconds)
            {
                using (var skippedFrame = sender.TryGetNextFrame())
                {

                }
                return;
            }

            lastFrameTime = now;
            using (var frame = framePool.TryGetNextFrame())
            {
                // The last frame's texture stays mapped for the resend timer until a new frame
                // replaces it, and is released here, before the target size can change.
                lock (_frameLock)
                {
                    if (!previousData.IsEmpty)
                    {
                        // The old texture is unmapped before it is disposed, and previousData is
                        // cleared under the lock, so the timer cannot read freed memory.
                        d3dDevice.ImmediateContext.UnmapSubresource(screenTexture, 0);
                        previousData = default;
                    }
                    screenTexture?.Dispose();
                }

                if (frame.ContentSize.Width != lastSize.Width ||
                    frame.ContentSize.Height != lastSize.Height)
                {
                    resize = true;

                    // Area is updated only when the native call succeeds; otherwise it keeps its
                    // previous value.
                    if (Util.GetWindowRect(_manager.CaptureItem.Handle, out Util.Rect windowRect))
                    {
                        _manager.CaptureItem.Area = new Util.Rect(windowRect.Left, windowRect.Top, windowRect.Right, windowRect.Bottom);
                    }

                    lastSize = frame.ContentSize;
                    if (_manager.CaptureItem.IsWindow)
                    {
                        double targetAspectRatio = 16.0 / 9.0;
                        // Widens to 16:9 first, then raises the height if truncation left it
                        // short. For 1000x800: width max(1000, 1422.2) gives 1422, height 799 is
                        // below 800, so height becomes 800 and width 1422; x is 211 and y 0. For
                        // 1920x1000 the first pass gives 1920x1080, x 0 and y 40.
                        targetWidth = (int)Math.Max(lastSize.Width, lastSize.Height * targetAspectRatio);
                        targetHeight = (int)(targetWidth / targetAspectRatio);
                        if (targetHeight < lastSize.Height)
                        {
                            targetHeight = (int)Math.Max(lastSize.Height, targetWidth / targetAspectRatio);
                            targetWidth = (int)(targetHeight * targetAspectRatio);
                        }
                        x = (targetWidth - lastSize.Width) / 2;
                        y = (targetHeight - lastSize.Height) / 2;
                    }
                    else
                    {
                        // A display is sent at its own content size with no padding.
                        targetWidth = lastSize.Width;
                        targetHeight = lastSize.Height;
                    }

                    // The receiver is told the target size, padded for a window, as this client's
                    // resolution.

                    _manager.CaptureItem.TargetWidth = targetWidth;
                    _manager.CaptureItem.TargetHeight = targetHeight;

                    var resolution = new JsonFactory().GetClientResolutionJson(_manager.CaptureItem.TargetWidth, _manager.CaptureItem.TargetHeight);

                    _manager.SendCommend(resolution);
                }

                // Each accepted frame gets a new CPU-readable staging texture of the target size;
                // the previous texture was disposed above.
                textureDesc = new Texture2DDescription
                {
                    CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.Read,
                    BindFlags = SharpDX.Direct3D11.BindFlags.None,
                    Format = Format.B8G8R8A8_UNorm,
                    Width = targetWidth,
                    Height = targetHeight,
                    OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.None,
                    MipLevels = 1,
                    ArraySize = 1,
                    SampleDescription = { Count = 1, Quality = 0 },
                    Usage = SharpDX.Direct3D11.ResourceUsage.Staging
                };
                screenTexture = new Texture2D(d3dDevice, textureDesc);
                // Copy the data into a texture

                using (var screenFrameTexture = Direct3D11Helper.CreateSharpDXTexture2D(frame.Surface))
                {
                    if (_manager.CaptureItem.IsWindow)
                    {
                        // Copies the whole frame with its top-left corner at (x, y) in the padded
                        // texture.
                        d3dDevice.ImmediateContext.CopySubresourceRegion(screenFrameTexture, 0, null, screenTexture, 0, x, y);
                    }
                    else
                    {
                        // CopyResource needs a source and destination of the same size and format.
                        d3dDevice.ImmediateContext.CopyResource(screenFrameTexture, screenTexture);
                    }
                    // DataPointer and RowPitch are valid only until the texture is unmapped when the
                    // next frame arrives. RowPitch can exceed width times 4.
                    mapSource = d3dDevice.ImmediateContext.MapSubresource(screenTexture, 0, SharpDX.Direct3D11.MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                    // The mapping is published under the lock, so the timer sees either the
                    // cleared state or the complete new mapping.
                    lock (_frameLock)
                    {
                        previousData = mapSource;
                    }
                    _manager.StartCapturePickerItem(mapSource.DataPointer, mapSource.RowPitch, targetWidth, targetHeight);
                }

                // The pool is recreated only after this frame has been copied, so later frames
                // arrive in buffers of the new content size.
                if (resize)
                {
                    // Resize and device-lost leverage the same function on the frame pool.
                    this.framePool.Recreate(this.device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, lastSize);
                }
            }
        }
    }
}
