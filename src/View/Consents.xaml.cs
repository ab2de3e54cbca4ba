using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using WebRtc.NET.Utils;

namespace LormeLix.View
{
    /// <summary>
    /// Shows one of the licence pages (an HTML file under Library/License) with the buttons its
    /// caller asks for. ShowDialog returns true for Agree or the single button, false for Disagree,
    /// and null when a closable window is closed without an answer. A window that is not closable
    /// stays open until a button is pressed.
    /// </summary>
    public partial class Consents : Window
    {
        private readonly string _htmlPath;
        private readonly bool _isClosable;

        /// <summary>
        /// Agree and Disagree. isCheckContent shows the reminder to read the page, isCheckLog the
        /// link to the log folder (for the consent that precedes a log upload).
        /// </summary>
        public Consents(string title, string htmlPath, bool isCheckContent, bool isCheckLog, bool isClosable)
            : this(title, htmlPath, isCheckContent, isClosable)
        {
            ButtonAgree.Content = Properties.Resources.Consents_Agree;
            ButtonDisagree.Content = Properties.Resources.Consents_Disgree;
            TextBlockCheckLog.Visibility = isCheckLog ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// One button with the given text, which closes with true. "OK" shows the localized
        /// Dialog_OK, as View.Dialog does.
        /// </summary>
        public Consents(string title, string htmlPath, string button, bool isCheckContent, bool isClosable)
            : this(title, htmlPath, isCheckContent, isClosable)
        {
            ButtonAgree.Content = button == "OK" ? Properties.Resources.Dialog_OK : button;
            ButtonDisagree.Visibility = Visibility.Collapsed;
            TextBlockCheckLog.Visibility = Visibility.Collapsed;
        }

        private Consents(string title, string htmlPath, bool isCheckContent, bool isClosable)
        {
            InitializeComponent();
            Title = title;
            _htmlPath = htmlPath;
            _isClosable = isClosable;
            TextBlockCheckContent.Text = Properties.Resources.Consents_CheckContent;
            TextBlockCheckContent.Visibility = isCheckContent ? Visibility.Visible : Visibility.Collapsed;
            RunCheckLog.Text = Properties.Resources.Consents_CheckLog;
            // As View.EULA does for its text: right to left when the UI culture reads that way.
            DockPanelButtons.FlowDirection = System.Globalization.CultureInfo.CurrentCulture.TextInfo.IsRightToLeft == true ?
                FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Log.srvlog.Info($"[Consents] Show {Title}: {_htmlPath}");
            Browser.Navigate(new Uri(_htmlPath, UriKind.Absolute));
        }

        private void ButtonAgree_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void ButtonDisagree_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void HyperlinkCheckLog_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(Log.LogFolder) { UseShellExecute = true });
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_isClosable && DialogResult == null)
            {
                e.Cancel = true;
            }
        }
    }
}
