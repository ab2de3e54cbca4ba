/*
 * Downloads an update installer with a progress bar, checks its Authenticode signature and, if it
 * passes, starts it and ends the running process. StartDownload makes up to Config.DownloadRetry
 * attempts, alternates between two update sources and skips any source that cannot update; a
 * one-second timer cancels an attempt that stalls. A downloaded file must pass IsTrustedUpdate,
 * which calls WinVerifyTrust through the two marshaled structs and then compares certificate
 * subjects. When every attempt fails, a dialog offers either to start the whole sequence again or
 * to close.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Web;

namespace LormeLix.View
{
    public partial class DownloadDialog : Window
    {
        /// <summary>
        /// Time of the last progress event or of the attempt's start; the watchdog timer measures
        /// stalls from it.
        /// </summary>
        private DateTime _timestamp = DateTime.Now;

        public DownloadDialog()
        {
            InitializeComponent();
            // StartDownload is async void, so the constructor returns at the first await while the
            // download goes on.
            StartDownload();
        }

        public async void StartDownload()
        {
            for(int i = 0; i < Config.DownloadRetry; i++)
            {
                WebRtc.NET.Utils.Log.srvlog.Info($"[StartDownload] DownloadRetry i: {i}");
                // Even attempts use InstaShareInfo and odd ones InstaShareInfoCn; with
                // DownloadRetry at 4, attempts 0 and 2 try the first source and attempts 1 and 3
                // the second.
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
                        // The connect timeout applies until the first progress event and the
                        // transfer timeout after it; with a limit of 10000 ms, an attempt with no
                        // progress for just over ten seconds is cancelled at the next tick.
                        var timeout = downloadStarted ? Config.DownloadTimeout : Config.DownloadConnectTimeout;
                        if ((DateTime.Now - _timestamp).TotalMilliseconds > timeout)
                        {
                            WebRtc.NET.Utils.Log.srvlog.Info($"[StartDownload] timer.Tick CancelAsync");
                            webClient.CancelAsync();
                            timer.Stop();
                        }
                    };

                    // Reset before the timer starts, so a timestamp left by the previous attempt
                    // cannot cancel this one at once.
                    _timestamp = DateTime.Now;
                    timer.Start();

                    string url = HttpUtility.UrlDecode(info.webUrl).ToString();  
                    WebRtc.NET.Utils.Log.srvlog.Debug("UrlDecode: " + url);
                    string message;
                    try
                    {
                        // The continuation turns the outcome into a string: null on success,
                        // DownloadIsCanceled after a watchdog cancel, and otherwise the exception
                        // text. Only null means the file arrived.
                        message = await webClient.DownloadFileTaskAsync(url, Config.DownloadFile).ContinueWith(task =>
                          task.IsCanceled ? "DownloadIsCanceled" : task.Exception?.ToString());
                    }
                    finally
                    {
                        timer.Stop();
                    }

                    WebRtc.NET.Utils.Log.srvlog.Info($"[StartDownload] DownloadFileTaskAsync message: {message}");
                    // The update runs only with a trusted Authenticode signature from the
                    // program's own publisher; any other file counts as a failed download.
                    if (message == null && !IsTrustedUpdate(Config.DownloadFile))
                    {
                        message = "DownloadIsNotTrusted";
                    }
                    if (message == null)
                    {
                        // The verified file is opened through the shell and this process then ends
                        // itself, so the remaining attempts and the failure dialog never run.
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
            // Only an explicit true retries; false or null closes this window.
            if (dialog.DialogResult != true)
            {
                this.Close();
            }
            else
            {
                // A retry re-enters StartDownload at the first attempt and repeats the full source
                // alternation.
                StartDownload();
                return;
            }

        }
        
        /// <summary>
        /// Mirrors the native file-info block that WinVerifyTrust reads; Unicode marshaling passes
        /// the path as a wide string, and cbStruct must hold the struct's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors the native trust-data block; field order and sizes must match the native layout,
        /// and pFile points at the unmanaged copy of the file info.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// True when WinVerifyTrust accepts the file's signature and, if the running program is
        /// signed, the file's signer has the same subject as the program's.
        /// </summary>
        private static bool IsTrustedUpdate(string path)
        {
            // The file info is copied into unmanaged memory because WinTrustData holds it only as
            // a raw pointer.
            var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                // WTD_UI_NONE (2), WTD_REVOKE_NONE (0), WTD_CHOICE_FILE (1), WTD_STATEACTION_IGNORE (0).
                var data = new WinTrustData { cbStruct = (uint)Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                // Any nonzero result, such as an unsigned or untrusted file, rejects the update
                // before any subject is read.
                if (WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref data) != 0)
                {
                    return false;
                }
#pragma warning disable SYSLIB0057
                string updateSubject = X509Certificate.CreateFromSignedFile(path).Subject;
                string ownSubject;
                try
                {
                    // If the running program has no signature, CreateFromSignedFile throws, and
                    // the WinVerifyTrust result alone decides.
                    ownSubject = X509Certificate.CreateFromSignedFile(Environment.ProcessPath).Subject;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    return true;
                }
#pragma warning restore SYSLIB0057
                return updateSubject == ownSubject;
            }
            catch (Exception)
            {
                // Any other failure, such as reading the update's certificate, counts as
                // untrusted.
                return false;
            }
            finally
            {
                // DestroyStructure frees the path string that StructureToPtr allocated, then
                // FreeHGlobal frees the block; both run on every return path.
                Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
