using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace LormeLix
{
    /// <summary>
    /// A jitter buffer. Frames are shown from a single-shot timer that is restarted after each
    /// tick, so ticks never overlap.
    /// </summary>
    public class VideoBuffer
    {
        private RenderWindow parent;

        private const int defaultBufferSize = 10;
        private const int emptyFrameTick = 1000;

        private int frameRate = 20;


        public Queue<ImageSource> videoBuffer;
        private System.Timers.Timer timer;

        public VideoBuffer(RenderWindow window)
        {
            parent = window;
            videoBuffer = new Queue<ImageSource>();

            timer = new System.Timers.Timer(emptyFrameTick);
            timer.AutoReset = false; // 自動重設為 false
            timer.Elapsed += OnTimerEvent;
            timer.Start();
        }

        ~VideoBuffer()
        {
            videoBuffer.Clear();
            parent = null;
        }

        public void AddFrame(ImageSource frame)
        {
            // Drops the oldest frame once more than 20 are queued, so the queue holds at most 21.
            if(videoBuffer.Count > defaultBufferSize * 2)
            {
                videoBuffer.Dequeue();
            }
            videoBuffer.Enqueue(frame);
            AdjustFrameRate();
        }

        private void AdjustFrameRate()
        {
            // More than 15 frames queued gives 30 fps. Fewer than 5 gives defaultBufferSize, which
            // is 10 fps. Anything else gives 20 fps.
            if (videoBuffer.Count > (double)defaultBufferSize * 1.5)
            {
                frameRate = 30;
            }
            else if(videoBuffer.Count < (double)defaultBufferSize * 0.5)
            {
                frameRate = defaultBufferSize;
            }
            else
            {
                //default setting maintan
                frameRate = 20;
            }
        }

        private double CountInterval()
        {
            // This is integer division: 30 fps gives 33 ms, 20 fps gives 50 ms, and 10 fps gives
            // 100 ms.
            return emptyFrameTick / frameRate;
        }

        private void OnTimerEvent(Object source, System.Timers.ElapsedEventArgs args)
        {
            if (videoBuffer.Count > 0)
            {
                var frame = videoBuffer.Dequeue();
                // The image is set on the window's UI thread because the timer fires on a pool
                // thread.
                parent.Dispatcher.BeginInvoke(new Action(() => { parent.RemoteImage.Source = frame; }));
                timer.Interval = CountInterval();
                timer.Start();
            }
            else
            {
                // When the queue is empty, it is checked again after 1 s. The first frame also
                // waits up to 1 s after construction.
                timer.Interval = emptyFrameTick;
                timer.Start();
            }
        }
    }
}
