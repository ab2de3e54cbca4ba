// Stands in for Direct3D9Service, the Direct3D 9 renderer (over SharpDX.Direct3D9, which no
// registry serves) that draws remote and camera frames into the D3DImage of RenderWindow and
// WebcamWindow. The device is not rebuilt: this plain stand-in keeps the device's size, format and
// status, and keeps the last frame drawn as B,G,R,A rows in the buffer that CapturePointer gives,
// where the renderer kept its readable copy. Nothing is put on the D3DImage.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Lennox.LibYuvSharp;
using SharpDX;

namespace LormeLix
{
    public class Direct3D9Service
    {
        /// <summary>
        /// Device states besides Result.Ok (a device that draws).
        /// </summary>
        public static class Direct3DStatus
        {
            // A success code other than S_OK: the device takes YV12 surfaces only.
            public static readonly Result Available_YV12 = new Result(1);
            // D3DERR_NOTAVAILABLE: no device.
            public static readonly Result Unavailable = new Result(unchecked((int)0x8876086A));
        }

        private readonly object _lock = new object();
        private int _width;
        private int _height;

        public Result Status { get; private set; } = Direct3DStatus.Unavailable;

        /// <summary>
        /// The last frame drawn, width*height*4 bytes; zero before InitDevice.
        /// </summary>
        public IntPtr CapturePointer { get; private set; }

        /// <summary>
        /// Makes the device and its frame buffer for frames of this size. A size that is not
        /// positive leaves no device.
        /// </summary>
        public void InitDevice(int width, int height)
        {
            lock (_lock)
            {
                if (CapturePointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(CapturePointer);
                    CapturePointer = IntPtr.Zero;
                }
                _width = width;
                _height = height;
                if (width <= 0 || height <= 0)
                {
                    Status = Direct3DStatus.Unavailable;
                    return;
                }
                CapturePointer = Marshal.AllocHGlobal(width * height * 4);
                Status = Result.Ok;
            }
        }

        /// <summary>
        /// True for an ARGB offscreen surface, false for YV12. The stand-in keeps every frame as
        /// B,G,R,A whichever surface the renderer would use, so there is nothing to change.
        /// </summary>
        public void SetOffscreenFormat(bool argb)
        {
        }

        public unsafe void DrawFrame(int width, int height, IntPtr argb, Window window, D3DImage image, CancellationToken token)
        {
            lock (_lock)
            {
                if (!CanDraw(width, height, token) || argb == IntPtr.Zero)
                {
                    return;
                }
                if (argb != CapturePointer)
                {
                    long size = (long)width * height * 4;
                    Buffer.MemoryCopy((void*)argb, (void*)CapturePointer, size, size);
                }
            }
        }

        public unsafe void DrawFrame(int width, int height, IntPtr y, IntPtr u, IntPtr v, int strideY, int strideU, int strideV,
            Window window, D3DImage image, CancellationToken token)
        {
            lock (_lock)
            {
                if (!CanDraw(width, height, token))
                {
                    return;
                }
                LibYuv.I420ToARGB((byte*)y, strideY, (byte*)u, strideU, (byte*)v, strideV, (byte*)CapturePointer, width * 4, width, height);
            }
        }

        /// <summary>
        /// Draws on a worker thread and then frees argb, which the caller allocated with
        /// Marshal.AllocHGlobal for this one frame.
        /// </summary>
        public Task DrawFrameAsyc(int width, int height, IntPtr argb, Window window, D3DImage image)
        {
            return Task.Run(() =>
            {
                try
                {
                    DrawFrame(width, height, argb, window, image, CancellationToken.None);
                }
                finally
                {
                    Marshal.FreeHGlobal(argb);
                }
            });
        }

        // A frame is drawn only on a device of its size that has not been cancelled.
        private bool CanDraw(int width, int height, CancellationToken token)
        {
            return !token.IsCancellationRequested && Status == Result.Ok && width == _width && height == _height;
        }
    }
}
