/*
 * Runs an update check behind a modal, cancellable "checking" dialog. Execute starts a background
 * task that first tests HTTP connectivity, then tests whether the update request succeeded. From
 * the outcome it picks a result dialog: no network, no response, up to date, or an update offer
 * that can lead to a download dialog. Closing the checking dialog cancels the token, and the task
 * checks the token after each await, so a late answer shows nothing. Result dialogs are created on
 * the UI thread through the dispatcher and registered with DialogManager.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Dialog = LormeLix.View.Dialog;
using Log = WebRtc.NET.Utils.Log;

namespace LormeLix.Style
{
    public class OtaVersionCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            // The source is tied to the checking dialog, so closing that dialog for any reason
            // requests cancellation.
            var cts = new CancellationTokenSource();
            var ct = cts.Token;

            var dialog = new Dialog(Properties.Resources.Dialog_OTA_CheckUpdate, Properties.Resources.Dialog_OTA_Checking, Properties.Resources.Dialog_Cancel, true);
            dialog.Closed += (s, e) => cts.Cancel();

            DialogManager.Register(dialog, DialogManager.Type.Others);

            // Passing ct to Task.Run only stops the task from starting if cancellation comes
            // first. Once the task is running, the explicit checks inside it end it.
            var connectTask = Task.Run(async () =>
            {
                if (ct.IsCancellationRequested)
                    return;

                bool isConnected = await WebService.CheckHttpConnection();
                Log.srvlog.Debug($"[OtaVersionCommand] isConnected: {isConnected}");

                // Checked again after each await, since the user may have closed the checking
                // dialog while the request was pending.
                if (ct.IsCancellationRequested)
                    return;

                if (isConnected)
                {
                    bool isSuccess = await WebService.CheckRequestSuccess();
                    Log.srvlog.Debug($"[OtaVersionCommand] isSuccess: {isSuccess}");

                    if (ct.IsCancellationRequested)
                        return;

                    if (isSuccess == false)
                    {
                        // Window creation has to happen on the UI thread. Invoke runs this there
                        // and blocks the task until the dialog closes.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            DialogManager.Register(new Dialog(Properties.Resources.Dialog_OTA_CheckUpdate, Properties.Resources.Dialog_OTA_NoRespoense, "OK", false), DialogManager.Type.Others);
                            DialogManager.Dialog.ShowDialog();
                        });

                        return;
                    }

                    // Takes the version from InstaShareInfo when its Item1 flag is set, otherwise
                    // from InstaShareInfoCn. For example, flags false and true give
                    // InstaShareInfoCn.Item3.
                    var version = WebService.InstaShareInfo.Item1 ? WebService.InstaShareInfo.Item3 : WebService.InstaShareInfoCn.Item3;

                    Log.srvlog.Debug($"[OtaVersionCommand] InstaShareInfo: {WebService.InstaShareInfo.Item1} {WebService.InstaShareInfo.Item3} " +
                                     $"InstaShareInfoCn: {WebService.InstaShareInfoCn.Item1} {WebService.InstaShareInfoCn.Item3} " +
                                     $"CuurentVersion: {version}");
                    // An update is offered when either source's Item1 flag is set.
                    if (WebService.InstaShareInfo.Item1 || WebService.InstaShareInfoCn.Item1)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var update = new View.UpdateDialog("v" + version, false) { Topmost = true };
                            DialogManager.Register(update, DialogManager.Type.Others);
                            DialogManager.Dialog.ShowDialog();

                            // DialogResult is true only when the update dialog was confirmed; the
                            // download dialog then opens modally.
                            if (update.DialogResult == true)
                            {
                                new View.DownloadDialog().ShowDialog();
                            }
                        });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            DialogManager.Register(new Dialog(Properties.Resources.Dialog_OTA_CheckUpdate, Properties.Resources.Dialog_OTA_UpToDate, "OK", false), DialogManager.Type.Others);
                            DialogManager.Dialog.ShowDialog();
                        });
                    }
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DialogManager.Register(new Dialog(Properties.Resources.Dialog_OTA_CheckUpdate, Properties.Resources.Dialog_OTA_NoNetwork, "OK", false), DialogManager.Type.Others);
                        DialogManager.Dialog.ShowDialog();
                    });
                }
            }, ct);

            // ShowDialog blocks here until the checking dialog closes, while the check keeps
            // running on the thread pool.
            dialog.ShowDialog();
        }
    }
}
