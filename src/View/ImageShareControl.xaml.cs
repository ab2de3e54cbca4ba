/*
 * Handles the buttons of the image-sharing view, each acting on the MediaShareService in its
 * DataContext. They step to the previous or next image and announce the new index, request a
 * screenshot, open the main window's control grid, or load a newly picked set of image files.
 */
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LormeLix.View
{
    public partial class ImageShareControl : UserControl
    {
        public ImageShareControl()
        {
            InitializeComponent();
        }

        private void ButtonPrevious_Click(object sender, RoutedEventArgs e)
        {
            var service = this.DataContext as MediaShareService;
            // The index changes first, so the message that is sent carries the new position.
            service.Index--;
            service.SendMediaIndexJson(ServiceMode.Image);
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            var service = this.DataContext as MediaShareService;
            service.Index++;
            service.SendMediaIndexJson(ServiceMode.Image);
        }

        private void ButtonCapture_Click(object sender, RoutedEventArgs e)
        {
            // Capture is disabled on the shared manager before the screenshot request is sent.
            var mw = Application.Current.MainWindow as MainWindow;
            (mw.DataContext as ServiceManager).CaptureEnabled = false;
            (this.DataContext as MediaShareService).SendScreenshotJson();
        }

        private void ButtonControl_Click(object sender, RoutedEventArgs e)
        {
            var mw = Application.Current.MainWindow as MainWindow;

            mw.ShowGridControl();
        }

        private void ButtonFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog OFDialog = new OpenFileDialog();
            OFDialog.Multiselect = true;
            OFDialog.Filter = Config.ImageFilter;
            // A cancelled dialog yields false or null, which becomes false here, so the current
            // share keeps running.
            if (OFDialog.ShowDialog().GetValueOrDefault())
            {
                var service = this.DataContext as MediaShareService;
                // The service is stopped before it restarts with the chosen files at index 0, and
                // the share message also starts at 0.
                service.Stop();
                service.Start(OFDialog.FileNames.ToList(), 0);
                service.SendMediaShareJson(0);
            }
        }
    }
}
