/*
 * Shows a notice window that names a user, with the window itself as the binding source; its
 * button ends the dialog with a true result, and IsClose records that closing has begun.
 */
using System.Windows;
using System.ComponentModel;

namespace LormeLix.View
{
    public partial class DenyDialog : WindowNotifier
    {
        public bool IsClose { get; set; }
        private string _userName;

        public string UserName
        {
            get { return _userName; }
            set { SetField(ref _userName, value); }
        }

        public DenyDialog(string name)
        {
            this.InitializeComponent();
            this.DataContext = this;
            this.UserName = name;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends a window that was opened with ShowDialog.
            this.DialogResult = true;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            this.IsClose = true;
        }
    }
}
