/*
 * Owns one Direct3D device for the object's lifetime and at most one BasicCapture on it; each
 * start disposes the previous capture before creating a new one, and Dispose releases both.
 */
using System;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using DirectXPixelFormat = Windows.Graphics.DirectX.DirectXPixelFormat;

namespace LormeLix
{
    public class BasicSampleApplication : IDisposable
    {
        private IDirect3DDevice device;
        private BasicCapture capture;

        public BasicSampleApplication()
        {
            this.device = Direct3D11Helper.CreateDevice();
        }

        public void Dispose()
        {
            this.StopCapture();
            this.device.Dispose();
        }

        public void StartCaptureFromItem(GraphicsCaptureItem item, int castFps)
        {
            this.StopCapture();
            // The new capture shares the same device.
            this.capture = new BasicCapture(this.device, item,castFps);
            this.capture.StartCapture();
        }

        public void StopCapture()
        {
            this.capture?.Dispose();
        }

        public void SetInterval(int castFps)
        {
            if (this.capture != null)
            {
                // Uses the same integer division as the constructor, so 60 fps gives 16 ms;
                // castFps must be positive.
                this.capture.Interval = TimeSpan.FromMilliseconds(1000 / castFps);
                this.capture.SetTimerInterval();
            }
        }
    }
}
