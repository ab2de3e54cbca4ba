/*
 * Shows a small popup for one participant that offers a host transfer or a disconnect, and reports
 * the choice through PopResult after the window closes. The constructor decides whether the
 * host-transfer row can be used. Remote users and four casting statuses dim its icon, disable it
 * and show a matching message; any other status leaves it enabled. The two row handlers and the
 * cancel button each close the window, so callers read PopResult after the dialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LormeLix.View
{
    public partial class ControlMoreDialog : Window
    {
        public enum Result
        { 
            HostTransfer,
            Disconnect,
            None
        }

        /// <summary>
        /// Starts as None, so closing through Cancel or the window frame reports no action; only
        /// the two row handlers change it.
        /// </summary>
        public Result PopResult { get; private set; }

        public ControlMoreDialog(string name, bool isHost, Status status, bool isRemoteUser)
        {
            InitializeComponent();
            PopResult = Result.None;
            this.Title = name;

            // A remote user is checked first and overrides the status, so the switch below is
            // skipped for them.
            if (isRemoteUser)
            {
                ImageHost.Opacity = 0.3;
                StackPanelHostTransfer.IsEnabled = false;
                TextBlockHostMessage.Text = Properties.Resources.Control_Pop_Host_WebCasting;
            }
            else
            {
                switch (status)
                {
                    case Status.Airplay:
                        ImageHost.Opacity = 0.3;
                        StackPanelHostTransfer.IsEnabled = false;
                        TextBlockHostMessage.Text = Properties.Resources.Control_Pop_Host_Airplay;
                        break;
                    case Status.Miracast:
                        ImageHost.Opacity = 0.3;
                        StackPanelHostTransfer.IsEnabled = false;
                        TextBlockHostMessage.Text = Properties.Resources.Control_Pop_Host_Miracast;
                        break;
                    case Status.TxButton:
                        ImageHost.Opacity = 0.3;
                        StackPanelHostTransfer.IsEnabled = false;
                        TextBlockHostMessage.Text = Properties.Resources.Control_Pop_Host_TxButton;
                        break;
                    case Status.Chromecast:
                        ImageHost.Opacity = 0.3;
                        StackPanelHostTransfer.IsEnabled = false;
                        TextBlockHostMessage.Text = Properties.Resources.Control_Pop_Host_Chromecast;
                        break;
                    default:
                        // Only the message changes here and the row stays enabled: a host sees the
                        // abandon text, anyone else the transfer text.
                        TextBlockHostMessage.Text = isHost ? Properties.Resources.Control_Pop_Host_Abandon : Properties.Resources.Control_Pop_Host_Transfer;
                        break;
                }
            }
        }

        private void StackPanelHostTransfer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.PopResult = Result.HostTransfer;
            this.Close();
        }

        private void StackPanelDisconnect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.PopResult = Result.Disconnect;
            this.Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
