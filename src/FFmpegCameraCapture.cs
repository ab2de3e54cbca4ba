/*
 * Holds the frame size, rate and callback hooks for an FFmpeg camera capture. Constructing it
 * registers FFmpeg's input devices, and Stop clears the capture flag.
 */
namespace LormeLix
{
    using System;
    using FFmpeg.AutoGen;
    using WebRtc.NET.Utils;

    public class FFmpegCameraCapture
    {
        private int _width;
        private int _height;
        private int _fps;

        /// <summary>
        /// Receives a planar YUV frame as three plane pointers, each with its own row stride.
        /// </summary>
        public delegate void FFmpegEncoderCallback(IntPtr y, IntPtr u, IntPtr v,
            int strideY, int strideU, int strideV,
            int width, int height);

        /// <summary>
        /// Receives a packed ARGB frame as one pointer and its row stride.
        /// </summary>
        public delegate void FFmpegEncoderArgbCallback(IntPtr argb, int stride,
          int width, int height);

        public FFmpegEncoderCallback YUVCallback;
        public FFmpegEncoderArgbCallback ArgbCallback;

        private bool _capture;

        public FFmpegCameraCapture()
        {
            ffmpeg.avdevice_register_all();
        }

        public void Stop()
        {
            this._capture = false;
        }
    }
}
