/*
 * Hosts a media-sharing session for images or video and lets the user grab a still from the
 * playing video. The constructor builds a MediaShareService and places the image or video control
 * that matches the mode. The video control's download button leads to ButtonCapture_Click, which
 * replaces the video service with an image service fed by one rendered frame. ButtonBack_Click
 * then restores a video service at the saved file list and time. Closing resets the main window's
 * toggle and the manager's mode, stops the current service and deletes thumbnail files in the
 * background.
 */
using FFMediaToolkit.Graphics;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;

namespace LormeLix.View
{
    public partial class MediaShareWindow : Window
    {
        /// <summary>
        /// Replaced on each switch between video and still; Window_Closed stops whichever instance
        /// is current.
        /// </summary>
        public MediaShareService Service { get; set; }
        SocketClientService _client;
        ServiceMode _mode;
        MainWindow _main;
        ServiceManager _manager;

        /// <summary>
        /// The file and playback time saved at capture, used both to pick the frame and to resume
        /// the video in ButtonBack_Click.
        /// </summary>
        private string _recordPath;
        private int _recordTime;

        /// <summary>
        /// Added to the saved time when seeking for the still: a saved time of 12000 ms seeks to
        /// 12080 ms.
        /// </summary>
        private const int TimestampDelay = 80;
        /// <summary>
        /// Milliseconds to wait after the seek before the frame is drawn, so the player has time to
        /// open and position.
        /// </summary>
        private const int WaitPositionDelay = 1000;


        public MediaShareWindow(SocketClientService client, ServiceMode mode)
        {
            InitializeComponent();

            _client = client;
            _mode = mode;

            _main = Application.Current.MainWindow as MainWindow;
            _manager = _main.DataContext as ServiceManager;

            // Size settings.
            this.Width = SystemParameters.PrimaryScreenWidth * Config.renderWindowScale;
            // For example, a scale of 0.5 on a 1920 by 1080 screen gives a 960 by 540 window.
            this.Height = SystemParameters.PrimaryScreenHeight * Config.renderWindowScale;

            this.Service = new MediaShareService(client, mode);
            this.DataContext = this.Service;

            // Any other mode leaves the border empty.
            switch (mode)
            {
                case ServiceMode.Image:
                    var imageShareControl = new ImageShareControl() { DataContext = this.Service };
                    // The back button only gets a handler in ButtonCapture_Click, so a window
                    // opened in image mode hides it.
                    imageShareControl.ButtonBack.Visibility = Visibility.Hidden;
                    this.BorderMediaShare.Child = imageShareControl;
                    break;
                case ServiceMode.Video:
                    var videoShareControl = new VideoShareControl() { DataContext = this.Service };
                    videoShareControl.ButtonDownload.Click += ButtonCapture_Click;
                    this.BorderMediaShare.Child = videoShareControl;
                    break;
            }
        }

        private async void ButtonCapture_Click(object sender, RoutedEventArgs e)
        {
            // Read before the video service is stopped; ButtonBack_Click uses both to resume.
            this._recordPath = this.Service.GetCurrentFilePath();
            this._recordTime = this.Service.VideoCurrentTime;

            this.Service.Stop();

            this.Service = new MediaShareService(_client, ServiceMode.Image);
            var imageShareControl = new ImageShareControl() { DataContext = this.Service };
            imageShareControl.ButtonBack.Visibility = Visibility.Visible;
            imageShareControl.ButtonFolder.Visibility = Visibility.Collapsed;
            imageShareControl.ButtonBack.Click += ButtonBack_Click;
            this.BorderMediaShare.Child = imageShareControl;

            this.Title = Properties.Resources.Window_Picture_Title;

            // A separate silent player with scrubbing enabled, so a seek while paused still
            // renders the frame at that position.
            var mediaPlayer = new System.Windows.Media.MediaPlayer();
            mediaPlayer.Volume = 0;
            mediaPlayer.ScrubbingEnabled = true;
            mediaPlayer.Open(new Uri(this._recordPath));
            mediaPlayer.Position = TimeSpan.FromMilliseconds(this._recordTime + TimestampDelay);
            // The wait is fixed; if the video has not opened by then, HasVideo is false and no
            // still is shared.
            await Task.Delay(WaitPositionDelay);

            if (mediaPlayer.HasVideo)
            {
                // Rendered at the video's natural size and 96 DPI, so each bitmap pixel matches
                // one video pixel.
                var renderTargetBitmap = new RenderTargetBitmap(
                    mediaPlayer.NaturalVideoWidth,
                    mediaPlayer.NaturalVideoHeight,
                    96, 96,
                    PixelFormats.Pbgra32);

                var drawingVisual = new DrawingVisual();

                using (var drawingContext = drawingVisual.RenderOpen())
                    drawingContext.DrawVideo(mediaPlayer, new Rect(0, 0, mediaPlayer.NaturalVideoWidth, mediaPlayer.NaturalVideoHeight));

                renderTargetBitmap.Render(drawingVisual);

                this.Service.Start(renderTargetBitmap);
                this.Service.SendMediaShareJson(0);
            }
            mediaPlayer.Close();
        }

        private void ButtonBack_Click(object sender, RoutedEventArgs e)
        {
            this.Service.Stop();
            // Builds a new video service and binds the title to its FileName again, replacing the
            // picture title set during capture.
            this.Service = new MediaShareService(this._client, ServiceMode.Video);
            this.DataContext = this.Service;
            var videoShareControl = new VideoShareControl() { DataContext = this.Service };
            videoShareControl.ButtonDownload.Click += ButtonCapture_Click;
            this.BorderMediaShare.Child = videoShareControl;
            this.SetBinding(System.Windows.Window.TitleProperty, "FileName");

            // Restarts with the manager's saved file list and index and sends the saved time, so
            // playback resumes near the captured frame.
            this.Service.Start(this._manager.DialogFileNames, this._manager.IndexBackup);
            this.Service.SendMediaShareJson(this._recordTime);
        }

        private unsafe System.Drawing.Bitmap ToBitmap(ImageData bitmap)
        {
            fixed (byte* ptr = &bitmap.Data.GetPinnableReference())
            {
                return new System.Drawing.Bitmap(
                    bitmap.ImageSize.Width,
                    bitmap.ImageSize.Height,
                    bitmap.Stride,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb,
                    (IntPtr)ptr);
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // Enable window resize when maximizing.
            // The window chrome should not display min, max, close buttons.
            this.WindowStyle = WindowStyle.SingleBorderWindow;
            base.OnStateChanged(e);
            this.WindowStyle = WindowStyle.None;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Asks Windows to keep the system and display awake while the window is open;
            // Window_Closed clears this with ES_CONTINUOUS alone.
            WebRtc.NET.Utils.Util.SetThreadExecutionState(WebRtc.NET.Utils.Util.EXECUTION_STATE.ES_SYSTEM_REQUIRED | WebRtc.NET.Utils.Util.EXECUTION_STATE.ES_DISPLAY_REQUIRED | WebRtc.NET.Utils.Util.EXECUTION_STATE.ES_CONTINUOUS);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            WebRtc.NET.Utils.Log.srvlog.Debug("Media share window is closed.");
            // Without a main window, the toggles, service and mode are left as they are, and only
            // the cleanup and power reset below run.
            if (_main != null)
            {
                WebRtc.NET.Utils.Log.srvlog.Debug("Main window exists.");
                switch (_mode)
                {
                    case ServiceMode.Image:
                        WebRtc.NET.Utils.Log.srvlog.Debug("ButtonPicture Reset.");
                        _main.ButtonPicture.IsChecked = false;
                        break;
                    case ServiceMode.Video:
                        WebRtc.NET.Utils.Log.srvlog.Debug("ButtonVideo Reset.");
                        _main.ButtonVideo.IsChecked = false;
                        break;
                }
                this.Service.Stop();
                _manager.CurrentMode = ServiceMode.None;
                _main.ShowWindowOnTop();
            }

            // Runs on the thread pool, so deleting files does not hold up the closing window.
            Task.Run(CleanThumbnailFolderSafe);
            WebRtc.NET.Utils.Util.SetThreadExecutionState(WebRtc.NET.Utils.Util.EXECUTION_STATE.ES_CONTINUOUS);
        }

        private static void CleanThumbnailFolderSafe()
        {
            try
            {
                var folderPath = Config.ThumbnailFolder;
                if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                {
                    return;
                }

                WebRtc.NET.Utils.Log.srvlog.Debug($"Clean thumbnail folder: {folderPath}");
                // Each file has its own try, so a locked file is logged and skipped while the rest
                // are still deleted; the outer catch covers listing the folder.
                foreach (var file in Directory.GetFiles(folderPath))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        WebRtc.NET.Utils.Log.srvlog.Warn($"Failed to delete thumbnail file '{file}': {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                WebRtc.NET.Utils.Log.srvlog.Warn($"Failed to clean thumbnail folder: {ex}");
            }
        }

    }

}
