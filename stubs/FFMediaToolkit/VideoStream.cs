// Stands in for FFMediaToolkit.Decoding.VideoStream (FFMediaToolkit is not served): reads one
// frame by number as 24-bit B,G,R rows, FFMediaToolkit's default pixel format, through OpenCvSharp.
using System;
using System.IO;
using System.Runtime.InteropServices;
using FFMediaToolkit.Graphics;
using OpenCvSharp;

namespace FFMediaToolkit.Decoding
{
    public sealed class VideoStream
    {
        private readonly VideoCapture _capture;

        internal VideoStream(VideoCapture capture)
        {
            _capture = capture;
        }

        /// <summary>
        /// Seeks to the frame and decodes it; a frame past the end throws EndOfStreamException.
        /// </summary>
        public ImageData ReadFrame(int frameNumber)
        {
            if (frameNumber < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(frameNumber));
            }
            using (var frame = new Mat())
            {
                _capture.Set(VideoCaptureProperties.PosFrames, frameNumber);
                if (!_capture.Read(frame) || frame.Empty())
                {
                    throw new EndOfStreamException($"Frame {frameNumber} cannot be read.");
                }
                // VideoCapture converts every frame to 8-bit B,G,R, which is FFMediaToolkit's
                // default format; rows are copied without the Mat's padding.
                int cols = frame.Cols;
                int rows = frame.Rows;
                int stride = cols * 3;
                var data = new byte[stride * rows];
                for (int row = 0; row < rows; row++)
                {
                    Marshal.Copy(frame.Ptr(row), data, row * stride, stride);
                }
                return new ImageData(data, new System.Drawing.Size(cols, rows), stride);
            }
        }
    }
}
