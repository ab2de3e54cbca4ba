/*
 * Shows the bundled English EULA page in a modal Consents window and supplies the accept and
 * decline commands its buttons can bind to. Accepting records acceptance through EULAManager,
 * shows the main window and closes the EULA window; declining closes it and shuts the application
 * down. Both handlers act only when their parameter is a Window.
 */
using System.Windows;
using System.Windows.Input;
using LormeLix.Service;
using GalaSoft.MvvmLight.Command;

using Log = WebRtc.NET.Utils.Log;

namespace LormeLix.Style
{
    public class EULACommand : ICommand
    {
        /// <summary>
        /// Each read builds a new RelayCommand whose CanExecute always returns true, so the button
        /// is never disabled.
        /// </summary>
        public RelayCommand<object> AcceptButtonCommand
        {
            get => new RelayCommand<object>(AcceptButtonClick, CanExecute);
        }

        public RelayCommand<object> DeclineButtonCommand
        {
            get => new RelayCommand<object>(DeclineButtonClick, CanExecute);
        }

        public bool CanExecute(object param)
        {
            return true;
        }

        /// <summary>
        /// Empty accessors: CanExecute never changes, so no handler is stored or raised.
        /// </summary>
        public event System.EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            // The page is located under Library/License in the application base directory.
            var url = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Library", "License", "eula_en.html");
            var consents = new View.Consents("EULA", url, "OK", false, true);
            consents.ShowDialog();
        }

        private void AcceptButtonClick(object param)
        {
            if (param is Window window)
            {
                Log.srvlog.Info($"User click EULA accept button.");

                // Acceptance is recorded before the main window is revealed and the EULA window
                // passed as parameter is closed.
                var em = new EULAManager();
                em.EulaAccepted();

                var mwindow = Application.Current.MainWindow as MainWindow;
                mwindow.Show();
                window.Close();
            }
        }

        private void DeclineButtonClick(object param)
        {
            if (param is Window window)
            {
                Log.srvlog.Info($"User click EULA decline button.");

                // The EULA window is closed first, then Shutdown ends the application.
                window.Close();

                Application.Current.Shutdown();
            }
        }
    }
}
