using System;

namespace LormeLix
{
    public partial class BasicCapture
    {
        /// <summary>
        /// Stops the resend timer and the capture session, then releases the frame pool, the
        /// staging texture and this capture's reference to the Direct3D device. The WinRT device
        /// belongs to BasicSampleApplication and stays open.
        /// </summary>
        public void Dispose()
        {
            if (this.onFrameTimer != null)
            {
                this.onFrameTimer.Stop();
                this.onFrameTimer.Tick -= OnFrameTimer_Tick;
            }
            if (this.framePool != null)
            {
                this.framePool.FrameArrived -= OnFrameArrived;
            }

            this.session?.Dispose();
            this.framePool?.Dispose();
            // The last frame's texture is still mapped for the resend timer.
            if (!this.previousData.IsEmpty)
            {
                this.d3dDevice.ImmediateContext.UnmapSubresource(this.screenTexture, 0);
            }
            this.screenTexture?.Dispose();
            this.d3dDevice?.Dispose();

            this.session = null;
            this.framePool = null;
            this.screenTexture = null;
            this.d3dDevice = null;
            this.item = null;
            // The saved pointer pointed into the texture that was just released.
            this.previousData = default;
        }
    }
}
