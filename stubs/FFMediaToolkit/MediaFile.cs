// Stands in for FFMediaToolkit.Decoding.MediaFile (FFMediaToolkit is not served): opens a media
// file for reading its video stream, here through OpenCvSharp's VideoCapture.
using System;
using System.IO;
using OpenCvSharp;

namespace FFMediaToolkit.Decoding
{
    public sealed class MediaFile : IDisposable
    {
        private readonly VideoCapture _capture;

        private MediaFile(VideoCapture capture)
        {
            _capture = capture;
            Video = new VideoStream(capture);
        }

        public VideoStream Video { get; }

        /// <summary>
        /// Opens the file; a file that does not exist or holds no readable video throws.
        /// </summary>
        public static MediaFile Open(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Media file not found.", path);
            }
            var capture = new VideoCapture(path);
            if (!capture.IsOpened())
            {
                capture.Dispose();
                throw new InvalidDataException($"Cannot open the video stream of {path}.");
            }
            return new MediaFile(capture);
        }

        /// <summary>
        /// Closes the file and releases its native decoder.
        /// </summary>
        public void Dispose()
        {
            _capture.Dispose();
        }
    }
}
