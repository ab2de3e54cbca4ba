/*
 * Modal wait window shown while a control or cast request to a named host is pending. The
 * constructor makes the window its own binding source, so HostName changes notify through
 * SetField. It also picks the title, and which of the two text blocks is visible, from the dialog
 * type. Cancel sets DialogResult to true, which closes the window, and every close sets IsClose.
 */
using System.ComponentModel;
using System.Windows;

namespace LormeLix.View
{
    /// <summary>
    /// Interaction logic for WaitDialog.xaml
    /// </summary>
    public partial class WaitDialog : WindowNotifier
    {
        public enum Type { Control = 0, Cast }
        public Type DialogType { get; private set; }
        /// <summary>
        /// Set by Window_Closing, so callers can tell the dialog has closed however that happened.
        /// </summary>
        public bool IsClose { get; set; }

        private string _hostName;
        public string HostName
        {
            get => _hostName;
            set => SetField(ref _hostName, value);
        }

        /// <summary>
        /// DialogType is fixed here; its setter is private.
        /// </summary>
        public WaitDialog(Type type, string name)
        {
            InitializeComponent();
            DataContext = this;
            DialogType = type;
            HostName = name;
            switch (type)
            {
                case Type.Control:
                    Title = Properties.Resources.Dialog_Wait_Control_Title;
                    TextBlockControl.Visibility = Visibility.Visible;
                    TextBlockCast.Visibility = Visibility.Collapsed;
                    break;

                case Type.Cast:
                    Title = Properties.Resources.Dialog_Wait_Cast_Title;
                    TextBlockControl.Visibility = Visibility.Collapsed;
                    TextBlockCast.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it, and the cancel button reports
            // true.
            DialogResult = true;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            IsClose = true;
        }
    }
}
