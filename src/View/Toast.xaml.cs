/*
 * Shows a short message in its own window, which places itself centered horizontally near the
 * bottom of the primary screen once it has loaded. It then closes itself after three seconds. The
 * screen size comes from the Win32 system metrics call.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace LormeLix.View
{
    public partial class Toast : Window
    {
        #region DLL
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);
        #endregion
        #region Const
        /// <summary>
        /// Seconds the toast stays open.
        /// </summary>
        private const int ToastCloseTime = 3;
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;
        #endregion
        public Toast(string message)
        {
            InitializeComponent();
            TextBlock.Text = message;
        }

        private void WindowToast_Loaded(object sender, RoutedEventArgs e)
        {
            // GetSystemMetrics reports device pixels, so dividing by the device transform's scale
            // converts to WPF units. For example, at 150% scaling a 1920-pixel width gives 1280
            // units, and a window 400 wide gets Left 440. Top leaves a gap of three window heights
            // below the toast.
            Matrix m = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            Left = (GetScreenResolution().Width / m.M11 - this.ActualWidth) / 2;
            Top = GetScreenResolution().Height / m.M22 - this.ActualHeight * 4;
            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(ToastCloseTime);
            timer.Tick += (object o, EventArgs a) =>
            {
                timer.Stop();
                this.Close();
            };
            timer.Start();
        }

        private System.Drawing.Size GetScreenResolution()
        {
            return new System.Drawing.Size(GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
        }
    }
}
