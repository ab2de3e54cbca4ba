/*
 * Closes the window passed as parameter, except the application's MainWindow, which is hidden
 * rather than closed. Null and non-window parameters do nothing.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace LormeLix.Style
{
    public class WindowCloseCommand : ICommand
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
            if (parameter != null)
            {
                // MainWindow is tested first because it is also a Window and would otherwise fall
                // into the Close branch.
                if (parameter is MainWindow window)
                {
                    window.Hide();
                }
                else if (parameter is Window w)
                {
                    w.Close();
                }
            }
        }
    }
}
