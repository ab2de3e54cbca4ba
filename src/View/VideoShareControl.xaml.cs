/*
 * Code-behind for the video sharing panel. It forwards button and slider events to the
 * MediaShareService set as DataContext. Previous and next change the service's Index and send it.
 * Play/pause, drag start and drag end send resume, pause and seek messages, and the folder button
 * restarts sharing with newly chosen files. Two buttons reach the main window: one shows its
 * control grid, and the other turns off capture before requesting a screenshot.
 */
using System.Linq;
using System.Windows;

namespace LormeLix.View
{
    /// <summary>
    /// Interaction logic for VideoShareControl.xaml
    /// </summary>
    public partial class VideoShareControl
    {
        public VideoShareControl()
        {
            InitializeComponent();
        }

        private void ButtonPrevious_Click(object sender, RoutedEventArgs e)
        {
            var mss = DataContext as MediaShareService;
            // Index is decremented before sending, so the message carries the new position for
            // Video mode.
            mss.Index--;
            mss.SendMediaIndexJson(ServiceMode.Video);
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            var mss = DataContext as MediaShareService;
            mss.Index++;
            mss.SendMediaIndexJson(ServiceMode.Video);
        }

        private void ButtonPlayPause_Click(object sender, RoutedEventArgs e)
        {
            var mss = DataContext as MediaShareService;
            // IsChecked is a nullable bool: true sends resume, false sends pause, and an
            // indeterminate null sends nothing.
            if (ButtonPlayPause.IsChecked == true)
            {
                mss.SendResumeMediaJson();
            }
            else if (ButtonPlayPause.IsChecked == false)
            {
                mss.SendPauseMediaJson();
            }
        }

        /// <summary>
        /// Playback is paused while the thumb is dragged; the seek is sent only when the drag
        /// completes.
        /// </summary>
        private void SliderVideoBar_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            (DataContext as MediaShareService).SendPauseMediaJson();
        }

        private void SliderVideoBar_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            (DataContext as MediaShareService).SendSeekMediaJson();
        }

        private void ButtonControl_Click(object sender, RoutedEventArgs e)
        {
            var mw = Application.Current.MainWindow as MainWindow;
            mw.ShowGridControl();
        }

        private void ButtonFolder_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Filter = Config.VideoFilter
            };

            if ((bool)ofd.ShowDialog())
            {
                var mss = DataContext as MediaShareService;
                // Current sharing is stopped before restarting with every selected file from index
                // 0. The share message names that same first index.
                mss.Stop();
                mss.Start(ofd.FileNames.ToList(), 0);
                mss.SendMediaShareJson(0);
            }
        }

        private void ButtonCapture_Click(object sender, RoutedEventArgs e)
        {
            // CaptureEnabled on the main window's ServiceManager is cleared before the screenshot
            // request goes out.
            var mw = Application.Current.MainWindow as MainWindow;
            (mw.DataContext as ServiceManager).CaptureEnabled = false;
            (DataContext as MediaShareService).SendScreenshotJson();
        }
    }
}
