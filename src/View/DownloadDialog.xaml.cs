using System;
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Web;

namespace LormeLix.View
{
    public partial class DownloadDialog : Window
    {
        private DateTime _timestamp = DateTime.Now;

        public DownloadDialog()
        {
            InitializeComponent();
            StartDownload();
        }

        public async void StartDownload()
        {
            for(int i = 0; i < Config.DownloadRetry; i++)
            {
                WebRtc.NET.Utils.Log.srvlog.Info($"[StartDownload] DownloadRetry i: {i}");
                var info = i % 2 == 0 ? WebService.InstaShareInfo : WebService.InstaShareInfoCn; 
                if (!info.canUpdate)
                {
                    WebRtc.NET.Utils.Log.srvlog.Info($"[StartDownload] info.canUpdate: {info.canUpdate}");
                    continue;
                }
                using (var webClient = new WebClient())
                {
                    bool downloadStarted = false;
                    webClient.DownloadProgressChanged += (object o, DownloadProgressChangedEventArgs e) =>
                    {
                        _timestamp = DateTime.Now;
                        downloadStarted = true;
                        ProgressBarDownload.Value = e.ProgressPercentage;
                    };

                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    timer.Tick += (object o, EventArgs e) =>
                    {
                        var timeout = downloadStarted ? Config.DownloadTimeout : Config.DownloadConnectTimeout;
                        if ((DateTime.Now - _timestamp).TotalMilliseconds > timeout)
                        {
                            WebRtc.NET.Utils.Log.srvlog.Info($"[StartDownload] timer.Tick CancelAsync");
                            webClient.CancelAsync();
                            timer.Stop();
                        }
                    };

                    _timestamp = DateTime.Now;
                    timer.Start();

                    string url = HttpUtility.UrlDecode(info.webUrl).ToString();  
                    WebRtc.NET.Utils.Log.srvlog.Debug("UrlDecode: " + url);
                    string message;
                    try
                    {
                        message = await webClient.DownloadFileTaskAsync(url, Config.DownloadFile).ContinueWith(task =>
                          task.IsCanceled ? "DownloadIsCanceled" : task.Exception?.ToString());
                    }
                    finally
                    {
                        timer.Stop();
                    }

                    WebRtc.NET.Utils.Log.srvlog.Info($"[StartDownload] DownloadFileTaskAsync message: {message}");
                    if (message == null)
                    {
                        Process.Start(new ProcessStartInfo(Config.DownloadFile) { UseShellExecute = true });
                        Process.GetCurrentProcess().Kill();
                        return;
                    }
                    else
                    {
                        WebRtc.NET.Utils.Log.srvlog.Debug("OTA Download Fail: " + message);
                    }
                }
            }
            Dialog dialog = new Dialog(Properties.Resources.Dialog_DownloadFail_Title,
                            Properties.Resources.Dialog_DownloadFail_Description,
                            Properties.Resources.Dialog_DownloadFail_TryAgain,
                            Properties.Resources.Dialog_OK, false);
            DialogManager.Register(dialog, DialogManager.Type.Others);
            dialog.ShowDialog();
            if (dialog.DialogResult != true)
            {
                this.Close();
            }
            else
            {
                StartDownload();
                return;
            }

        }
        
    }
}
