/*
 * Preview window for a webcam capture. Recapture closes it without a result, so ShowDialog returns
 * false. Cast sets DialogResult to true, which closes it and makes ShowDialog return true.
 */
using System.Windows;
using System.Windows.Controls;

namespace LormeLix.View
{
    /// <summary>
    /// Interaction logic for WebcamPreview.xaml
    /// </summary>
    public partial class WebcamPreview
    {
        public WebcamPreview()
        {
            InitializeComponent();
        }

        private void ButtonRecapture_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonCast_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
