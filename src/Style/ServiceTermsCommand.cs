/*
 * Opens the bundled English terms of service page, from Library/License under the application base
 * directory, in a modal Consents window with an OK button. The dialog result is ignored, so
 * nothing is stored.
 */
using System.Windows.Input;

using Log = WebRtc.NET.Utils.Log;

namespace LormeLix.Style
{
    public class ServiceTermsCommand : ICommand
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
            var url = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Library", "License", "termsOfService_en.html");
            var consents = new View.Consents("Service & Terms", url, "OK", false, true);
            consents.ShowDialog();
        }
    }
}
