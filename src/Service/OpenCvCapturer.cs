using System;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using WebRtc.NET.Utils;

namespace LormeLix.Service
{
    /// <summary>
    /// Reads a camera through OpenCV on a background thread and hands each frame on as 32-bit
    /// BGRA through ArgbCallback, at most Fps times a second.
    /// </summary>
    public class OpenCvCapturer
    {
        public delegate void ArgbCallbackHandler(IntPtr argb, int stride, int width, int height);

        /// <summary>
        /// Raised on the capture thread. The pointer is valid only during the call.
        /// </summary>
        public event ArgbCallbackHandler ArgbCallback;

        private readonly int _index;
        private readonly object _lock = new object();
        private VideoCapture _capture;
        private Thread _thread;
        private volatile bool _running;
        private volatile int _fps;

        public OpenCvCapturer(int fps, int index)
        {
            _fps = fps;
            _index = index;
        }

        /// <summary>
        /// Frames per second. A change applies from the next frame on.
        /// </summary>
        public int Fps
        {
            get { return _fps; }
            set { _fps = value; }
        }

        /// <summary>
        /// Opens the camera and reads one frame. False when the camera cannot be opened or gives
        /// no frame.
        /// </summary>
        public Task<bool> InitializeAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    lock (_lock)
                    {
                        _capture?.Dispose();
                        _capture = new VideoCapture(_index, VideoCaptureAPIs.DSHOW);
                        if (!_capture.IsOpened())
                        {
                            Log.srvlog.Warn($"[OpenCvCapturer.InitializeAsync] camera {_index} cannot be opened");
                            return false;
                        }
                        _capture.Fps = _fps;
                        using (var frame = new Mat())
                        {
                            bool available = _capture.Read(frame) && !frame.Empty();
                            Log.srvlog.Debug($"[OpenCvCapturer.InitializeAsync] camera {_index} available={available} size={frame.Width}x{frame.Height}");
                            return available;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.srvlog.Error($"[OpenCvCapturer.InitializeAsync] {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Starts the capture thread and returns. Does nothing when it already runs or when the
        /// camera was not opened.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running || _capture == null || !_capture.IsOpened())
                {
                    Log.srvlog.Debug($"[OpenCvCapturer.Start] not started, running={_running}");
                    return;
                }
                _running = true;
                _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "OpenCvCapturer" };
                _thread.Start();
            }
        }

        /// <summary>
        /// Ends the capture thread and releases the camera.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                _running = false;
                thread = _thread;
                _thread = null;
            }
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
            lock (_lock)
            {
                _capture?.Dispose();
                _capture = null;
            }
        }

        private void CaptureLoop()
        {
            using (var frame = new Mat())
            using (var bgra = new Mat())
            {
                while (_running)
                {
                    DateTime start = DateTime.Now;
                    if (!_capture.Read(frame) || frame.Empty())
                    {
                        Thread.Sleep(10);
                        continue;
                    }

                    if (frame.Channels() == 4)
                    {
                        frame.CopyTo(bgra);
                    }
                    else
                    {
                        Cv2.CvtColor(frame, bgra, ColorConversionCodes.BGR2BGRA);
                    }
                    try
                    {
                        ArgbCallback?.Invoke(bgra.Data, (int)bgra.Step(), bgra.Width, bgra.Height);
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Error($"[OpenCvCapturer.CaptureLoop] {ex.Message}");
                    }

                    int fps = _fps;
                    if (fps > 0)
                    {
                        int wait = 1000 / fps - (int)(DateTime.Now - start).TotalMilliseconds;
                        if (wait > 0)
                        {
                            Thread.Sleep(wait);
                        }
                    }
                }
            }
        }
    }
}
