/*
 * Switches the main window from its normal search grid to the network-test search grid. This
 * happens only when the parameter is the MainWindow; any other parameter, including null, does
 * nothing.
 */
using System;
using System.Windows;
using System.Windows.Input;

using Log = WebRtc.NET.Utils.Log;

namespace LormeLix.Style
{
    public class OpenNetworkTestingCommand : ICommand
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
            if (parameter != null && parameter is MainWindow)
            {
                var mw = parameter as MainWindow;
                // Collapsing GridSearch leaves only the network-test grid visible.
                mw.GridSearch.Visibility = Visibility.Collapsed;
                mw.GridNetworkTestSearch.Visibility = Visibility.Visible;
            }
        }
    }
}
