using System;
using System.Drawing;
using System.Windows;
using WebRtc.NET.Utils;
using Forms = System.Windows.Forms;

namespace LormeLix
{
    /// <summary>
    /// The tray icon (Config.NotifyIcon_Url, tooltip Config.NotifyIcon_Text). A left click opens the
    /// main window; the menu item Config.NotifyIcon_Exit ends the program. App calls Init once the
    /// consents are through and the main window is shown.
    /// </summary>
    public class NotifyIcon
    {
        private Forms.NotifyIcon _notifyIcon;

        public void Init()
        {
            Log.srvlog.Debug("[NotifyIcon.Init] Show the tray icon");
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add(Config.NotifyIcon_Exit, null, (s, e) => Exit());

            using (var stream = Application.GetResourceStream(new Uri(Config.NotifyIcon_Url)).Stream)
            using (var bitmap = new Bitmap(stream))
            {
                _notifyIcon = new Forms.NotifyIcon
                {
                    Icon = Icon.FromHandle(bitmap.GetHicon()),
                    Text = Config.NotifyIcon_Text,
                    ContextMenuStrip = menu,
                    Visible = true
                };
            }
            _notifyIcon.MouseClick += (s, e) =>
            {
                if (e.Button == Forms.MouseButtons.Left)
                {
                    ShowMainWindow();
                }
            };
            // The icon would stay in the tray until the mouse passes over it otherwise.
            Application.Current.Exit += (s, e) => _notifyIcon.Dispose();
        }

        private void ShowMainWindow()
        {
            Window main = Application.Current.MainWindow;
            main.Show();
            if (main.WindowState == WindowState.Minimized)
            {
                main.WindowState = WindowState.Normal;
            }
            main.Activate();
        }

        private void Exit()
        {
            Log.srvlog.Info("[NotifyIcon.Exit] Exit from the tray icon");
            Application.Current.Shutdown();
        }
    }
}
