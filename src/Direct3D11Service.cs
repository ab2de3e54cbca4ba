using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WebRtc.NET.Utils;
using Device = SharpDX.Direct3D11.Device;
using Rectangle = System.Drawing.Rectangle;
using AdapterFlags = SharpDX.DXGI.AdapterFlags;
using Bitmap = System.Drawing.Bitmap;
using Resource = SharpDX.Direct3D11.Resource;

namespace LormeLix
{

    /// <summary>
    /// Captures one output of the first adapter through DXGI desktop duplication. Frames pass
    /// through a GDI-compatible texture, so the cursor can be drawn in, and then into a staging
    /// texture that the CPU reads.
    /// </summary>
    public class Direct3D11Service
    {
        private Factory1 factory;
        private Adapter1 adapter;
        private Device device;
        private Output output;
        private Output1 output1;
        private OutputDuplication duplicatedOutput;
        private Texture2D screenTexture;
        private Texture2D gdiTexture;

        private int width;
        private int height;

        private DataBox previousData;
        private bool _canCapture = true;

        /// <summary>
        /// DI_NORMAL is DI_IMAGE | DI_MASK, so the cursor is drawn with its transparency mask.
        /// </summary>
        private const Int32 DI_NORMAL = 0x0003;
        /// <summary>
        /// Sequential layout keeps these structs matching the Win32 structures that the P/Invoke
        /// calls fill.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public Int32 cbSize;
            public Int32 flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        [StructLayoutAttribute(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            public bool fIcon;        // Specifies whether this structure defines an icon or a cursor. A value of TRUE specifies 
            public Int32 xHotspot; // Specifies the x-coordinate of a cursor's hot spot. If this structure defines an icon, the hot 
            public Int32 yHotspot; // Specifies the y-coordinate of the cursor's hot spot. If this structure defines an icon, the hot 
            public IntPtr hbmMask;   // (HBITMAP) Specifies the icon bitmask bitmap. If this structure defines a black and white icon, 
            public IntPtr hbmColor; // (HBITMAP) Handle to the icon color bitmap. This member can be optional if this 
        }

        [StructLayoutAttribute(LayoutKind.Sequential)]
        private struct POINT
        {
            public Int32 x;
            public Int32 y;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DrawIconEx(IntPtr hdc, Int32 xLeft, Int32 yTop, IntPtr hIcon, Int32 cxWidth, Int32 cyWidth, Int32 istepIfAniCur, IntPtr hbrFlickerFreeDraw, Int32 diFlags);

        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CURSORINFO pci);

        [DllImport("user32.dll")]
        private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

        [DllImport("gdi32.dll")]
        private static extern IntPtr DeleteObject(IntPtr hObject);

        public Direct3D11Service()
        {
        }

        public (int, int) GetSize()
        {

            // For 90 and 270 degree rotation, width and height are swapped. For example, portrait
            // bounds of 1080x1920 at Rotate90 give 1920x1080.
            if (output.Description.Rotation == DisplayModeRotation.Identity || output.Description.Rotation == DisplayModeRotation.Rotate180)
            {
                return (output.Description.DesktopBounds.Right - output.Description.DesktopBounds.Left, output.Description.DesktopBounds.Bottom - output.Description.DesktopBounds.Top);
            }
            else
            {
                return (output.Description.DesktopBounds.Bottom - output.Description.DesktopBounds.Top, output.Description.DesktopBounds.Right - output.Description.DesktopBounds.Left);
            }
        }

        public (int, int) GetRotatedSize()
        {
            return (output.Description.DesktopBounds.Right - output.Description.DesktopBounds.Left, output.Description.DesktopBounds.Bottom - output.Description.DesktopBounds.Top);
        }

        public (int, int) GetLeftTop()
        {
            return (output.Description.DesktopBounds.Left, output.Description.DesktopBounds.Top);
        }

        public (int, int) GetPrimarySize()
        {
            // Uses the bounds of adapter output 0 but the rotation of the selected output.
            using Output primaryOutput = adapter.GetOutput(0);
            SharpDX.Mathematics.Interop.RawRectangle desktopBounds = primaryOutput.Description.DesktopBounds;

            if (output.Description.Rotation == DisplayModeRotation.Identity || output.Description.Rotation == DisplayModeRotation.Rotate180)
            {
                return (desktopBounds.Right - desktopBounds.Left, desktopBounds.Bottom - desktopBounds.Top);
            }
            else
            {
                return (desktopBounds.Bottom - desktopBounds.Top, desktopBounds.Right - desktopBounds.Left);
            }
        }

        public int GetRotation()
        {
            switch (output.Description.Rotation)
            {
                case DisplayModeRotation.Identity:
                    return 0;
                case DisplayModeRotation.Rotate90:
                    return 90;
                case DisplayModeRotation.Rotate180:
                    return 180;
                case DisplayModeRotation.Rotate270:
                    return 270;
                // Unspecified rotation is reported as 0 degrees.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns false when duplication could not be created or any step throws. Only adapter 0
        /// and output 0 are used.
        /// </summary>
        public bool Init()
        {
            try
            {
                factory = new Factory1();

                //Get first adapter
                adapter = factory.GetAdapter1(0);

                Log.srvlog.Debug("adapter description: " + adapter.Description.Description);

                //Create device from Adapter
                device = new Device(adapter);

                //Get first output of the adapter
                output = adapter.GetOutput(0);
                output1 = output.QueryInterface<Output1>();

                Log.srvlog.Debug("output device name: " + output1.Description.DeviceName);

                CreateTexture();
                DuplicateOutput();

                if (!_canCapture)
                {
                    Log.srvlog.Debug("D3D11 init fail.");
                    return false;
                }

                Log.srvlog.Debug("D3D11 init success.");
                return true;
            }
            catch
            {
                Log.srvlog.Debug("D3D11 init fail.");
                return false;
            }
        }

        /// <summary>
        /// Unlike Init(), this gives the caller no result and only logs failures. A failed
        /// duplication sets _canCapture false, so the next ScreenCapture rebuilds it.
        /// </summary>
        public void Init(bool extendedDesktop)
        {
            try
            {
                factory = new Factory1();

                //Get first adapter
                adapter = factory.GetAdapter1(0);

                Log.srvlog.Debug("adapter description: " + adapter.Description.Description);

                //Create device from Adapter
                device = new Device(adapter);

                //Get first or last output of the adapter
                output = adapter.GetOutput(extendedDesktop ? adapter.Outputs.Length - 1 : 0);
                output1 = output.QueryInterface<Output1>();

                Log.srvlog.Debug("output device name: " + output1.Description.DeviceName);

                CreateTexture();
                DuplicateOutput();

                Log.srvlog.Debug("D3D11 init(extendedDesktop) success.");
            }
            catch
            {
                Log.srvlog.Debug("D3D11 init(extendedDesktop) fail.");
            }
        }

        public (IntPtr, int) ScreenCapture(bool drawCursor)
        {
            // While duplication is unavailable, every call tries to rebuild it and returns
            // (IntPtr.Zero, 0).
            if (!_canCapture)
            {
                Reset();
                return (IntPtr.Zero, 0);
            }

            try
            {
                SharpDX.DXGI.Resource screenResource;
                OutputDuplicateFrameInformation duplicateFrameInformation;

                // Get the desktop capture texture
                SharpDX.Result result = SharpDX.Result.Ok;
                try
                {
                    duplicatedOutput.AcquireNextFrame(Config.Direct3D11CaptureTimeout, out duplicateFrameInformation, out screenResource);
                }
                catch (SharpDXException e)
                {
                    result = e.ResultCode;
                    screenResource = null;
                }
                if (result != SharpDX.Result.Ok)
                {
                    // A timeout means the desktop did not change within
                    // Config.Direct3D11CaptureTimeout, so the last mapped frame and pitch are
                    // returned again. Any other failure, or a timeout before the first frame,
                    // rebuilds the duplication.
                    if (result.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Code && !previousData.IsEmpty)
                    {
                        return (previousData.DataPointer, previousData.RowPitch);
                    }

                    Log.srvlog.Debug("TryAcquireNextFrame Fail, Reset D3D11.");
                    Reset();
                    return (IntPtr.Zero, 0);
                }

                // Copy to CPU access texture
                using (var tempTexture = screenResource.QueryInterface<Texture2D>())
                {
                    // The acquired frame is copied into the GDI-compatible texture first, because
                    // GetDC only works on surfaces created with GdiCompatible.
                    device.ImmediateContext.CopyResource(tempTexture, gdiTexture);
                }

                using (var gdiSurface = gdiTexture.QueryInterface<Surface1>())
                {
                    if (drawCursor)
                    {
                        // Passing false keeps the copied frame contents instead of discarding them
                        // before GDI draws.
                        IntPtr hdc = gdiSurface.GetDC(false);
                        CURSORINFO cursorInfo = new CURSORINFO();
                        // GetCursorInfo fails unless cbSize is set beforehand.
                        cursorInfo.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
                        if (GetCursorInfo(ref cursorInfo))
                        {
                            ICONINFO iconInfo = new ICONINFO();
                            if (GetIconInfo(cursorInfo.hCursor, out iconInfo))
                            {
                                // Screen coordinates are moved to output-local ones, minus the
                                // hotspot. For example, with the output at Left 1920, cursor x
                                // 2000 and hotspot 5, the cursor is drawn at x 75. Zero sizes draw
                                // the cursor at its own size.
                                DrawIconEx(
                                    hdc,
                                    cursorInfo.ptScreenPos.x - iconInfo.xHotspot - output.Description.DesktopBounds.Left,
                                    cursorInfo.ptScreenPos.y - iconInfo.yHotspot - output.Description.DesktopBounds.Top,
                                    cursorInfo.hCursor,
                                    0, 0, 0, 0, DI_NORMAL);
                            }

                            // GetIconInfo creates bitmaps that the caller owns. Deleting them
                            // every frame keeps GDI handles from piling up.
                            DeleteObject(iconInfo.hbmColor);
                            DeleteObject(iconInfo.hbmMask);
                        }

                        // The DC must be released before the texture is used by Direct3D again in
                        // the next copy.
                        gdiSurface.ReleaseDC();
                    }

                    // The previous frame stays mapped until here, because its pointer was handed
                    // out. This copy happens after drawing, so the staging texture holds the frame
                    // with the cursor.
                    UnmapPrevious();
                    device.ImmediateContext.CopyResource(gdiTexture, screenTexture);
                }


                // RowPitch can be larger than width * 4 because of row padding. Readers of the
                // returned pointer must step rows by RowPitch.
                DataBox data = device.ImmediateContext.MapSubresource(screenTexture, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);

                if (Config.debugMode)
                {
                    // Format32bppArgb has the same byte order as B8G8R8A8, so rows are copied
                    // without conversion.
                    Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    Rectangle bitmapBounds = new Rectangle(0, 0, width, height);
                    BitmapData mapDest = bitmap.LockBits(bitmapBounds, ImageLockMode.WriteOnly, bitmap.PixelFormat);
                    IntPtr sourcePtr = data.DataPointer;
                    IntPtr destPtr = mapDest.Scan0;
                    for (int y = 0; y < height; y++)
                    {
                        // Copies width * 4 bytes per row. Source and destination advance
                        // separately, by RowPitch and Stride.
                        Utilities.CopyMemory(destPtr, sourcePtr, width * 4);
                        sourcePtr = IntPtr.Add(sourcePtr, data.RowPitch);
                        destPtr = IntPtr.Add(destPtr, mapDest.Stride);
                    }

                    bitmap.UnlockBits(mapDest);

                    var directoryPath = System.IO.Directory.GetCurrentDirectory() + "\\Capture";
                    if (!System.IO.Directory.Exists(directoryPath))
                    {
                        System.IO.Directory.CreateDirectory(directoryPath);
                    }


                    var filePath = directoryPath + "\\" + DateTime.Now.ToString("yyyyMMdHHmmssfff") + ".bmp";
                    bitmap.Save(filePath);
                    bitmap.Dispose();
                }

                screenResource.Dispose();
                // The frame must be released before the next AcquireNextFrame, because only one
                // frame may be held at a time.
                duplicatedOutput.ReleaseFrame();

                // Kept for the timeout paths, which hand this pointer back when no new frame
                // arrives. The texture stays mapped until the next copy or Reset.
                previousData = data;
                return (data.DataPointer, data.RowPitch);
            }
            catch (SharpDXException ex)
            {
                // If the screen has switched to 'secure desktop'
                // (e.g. user pressed Windows + L to lock their computer)
                // this same exception will be repeated continually even after
                // the computer is unlocked. This allows us to detect this scenario.

                if (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code && !previousData.IsEmpty)
                {
                    return (previousData.DataPointer, previousData.RowPitch);
                }

                // Any other DXGI error rebuilds the textures and duplication but keeps the device
                // and output.
                Reset();
                Log.srvlog.Error(ex.Message);

                return (IntPtr.Zero, 0);
            }
        }

        /// <summary>
        /// Sizes are read again through GetSize, so a changed resolution or rotation is picked up.
        /// The device, adapter and output stay the same.
        /// </summary>
        public void Reset()
        {
            UnmapPrevious();
            screenTexture.Dispose();
            gdiTexture.Dispose();
            duplicatedOutput.Dispose();

            CreateTexture();
            DuplicateOutput();
        }

        /// <summary>
        /// Full teardown, including factory and device, so a different output can be chosen.
        /// </summary>
        public void ResetOutput(bool extendedDesktop)
        {
            Dispose();
            Init(extendedDesktop);
        }

        /// <summary>
        /// Failure is caught and recorded in _canCapture. Init and ScreenCapture check that flag
        /// instead of handling exceptions.
        /// </summary>
        private void DuplicateOutput()
        {
            try
            {
                duplicatedOutput = output1.DuplicateOutput(device);
                _canCapture = true;
            }
            catch (Exception e)
            {
                Log.srvlog.Error("Excption: " + e.Message);
                _canCapture = false;
            }
        }

        /// <summary>
        /// Both textures share the output's unrotated size and B8G8R8A8 format, and width and
        /// height keep that size for the debug copy. GDI compatibility requires this format with
        /// render-target binding, and CPU reads require staging usage.
        /// </summary>
        private void CreateTexture()
        {
            (width, height) = GetSize();
            var textureDescription = new Texture2DDescription
            {
                CpuAccessFlags = CpuAccessFlags.Read,
                BindFlags = BindFlags.None,
                Format = Format.B8G8R8A8_UNorm,
                Width = GetSize().Item1,
                Height = GetSize().Item2,
                OptionFlags = ResourceOptionFlags.None,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Staging
            };

            screenTexture = new Texture2D(device, textureDescription);

            var gdiTextureDescription = new Texture2DDescription
            {
                CpuAccessFlags = CpuAccessFlags.None,
                BindFlags = BindFlags.RenderTarget,
                Format = Format.B8G8R8A8_UNorm,
                Width = GetSize().Item1,
                Height = GetSize().Item2,
                OptionFlags = ResourceOptionFlags.GdiCompatible,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Default
            };

            gdiTexture = new Texture2D(device, gdiTextureDescription);
        }

        /// <summary>
        /// Unmaps the staging texture that the last returned pointer points into and forgets that
        /// pointer. Nothing is mapped while previousData is empty.
        /// </summary>
        private void UnmapPrevious()
        {
            if (!previousData.IsEmpty)
            {
                device.ImmediateContext.UnmapSubresource(screenTexture, 0);
                previousData = default;
            }
        }

        /// <summary>
        /// Null checks let this run before Init or after a partial Init, which ResetOutput relies
        /// on.
        /// </summary>
        public void Dispose()
        {
            UnmapPrevious();
            factory?.Dispose();
            adapter?.Dispose();
            device?.Dispose();
            output?.Dispose();
            output1?.Dispose();
            duplicatedOutput?.Dispose();
            screenTexture?.Dispose();
            gdiTexture?.Dispose();
        }
    }
}
