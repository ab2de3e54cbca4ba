/*
 * Update prompt that binds its markup to itself, exposing Version and IsAuto through SetField so
 * that bindings are notified of changes. The update button closes the dialog with true and the
 * leave button with false.
 */
using System.Windows;

namespace LormeLix.View
{
    public partial class UpdateDialog : WindowNotifier
    {
        private string _version;
        public string Version { get => _version; set => SetField(ref _version, value); }

        private bool _IsAuto;
        public bool IsAuto { get => _IsAuto; set => SetField(ref _IsAuto, value); }

        public UpdateDialog(string version, bool isAuto)
        {
            InitializeComponent();
            // DataContext is set before the properties are assigned.
            DataContext = this;
            Version = version;
            IsAuto = isAuto;
        }

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void ButtonLeave_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
