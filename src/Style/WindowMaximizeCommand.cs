/*
 * Maximizes the window passed as parameter and leaves it borderless; other parameters are ignored.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace LormeLix.Style
{
    public class WindowMaximizeCommand : ICommand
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
            if (parameter is Window window)
            {
                // Maximizing while the window has a standard border and then removing the border
                // is a common WPF way to size a borderless window to the work area rather than the
                // whole screen.
                window.WindowStyle = WindowStyle.SingleBorderWindow;
                window.WindowState = WindowState.Maximized;
                window.WindowStyle = WindowStyle.None;
            }
        }
    }
}
