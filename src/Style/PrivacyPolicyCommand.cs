/*
 * Shows the bundled English privacy policy in a modal Consents window and stores the user's answer
 * through ConsentsManager.
 */
using System.Windows.Input;

using Log = WebRtc.NET.Utils.Log;

namespace LormeLix.Style
{
    public class PrivacyPolicyCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event System.EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            var url = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Library", "License", "privacyPolicy_en.html");
            var consents = new View.Consents("Privacy & Policy", url, false, false, true);
            var result = consents.ShowDialog();

            var manager = new Service.ConsentsManager();
            // ShowDialog returns a nullable bool. True records agreement and false records
            // refusal; null leaves the stored choice untouched because neither branch runs.
            if (result == true)
            {
                Log.srvlog.Info("Privacy DialogResult true");
                manager.SetPrivacyAgree(true);
            }
            else if (result == false)
            {
                Log.srvlog.Info("Privacy DialogResult false");
                manager.SetPrivacyAgree(false);
            }
        }
    }
}
