/*
 * Edits the stored device name. The text box starts with the saved setting, and OK saves it, sends
 * a device-name command through the main window's ServiceManager and updates that manager's
 * DeviceName; Cancel closes without changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace LormeLix.View
{
    public partial class DeviceNameDialog : Window
    {
        public DeviceNameDialog()
        {
            InitializeComponent();
            this.TextBoxName.Text = Properties.Settings.Default.DeviceName;
            this.TextBoxName.Focus();
            // Selecting all lets the first keystroke replace the old name.
            this.TextBoxName.SelectAll();
        }

        private void TextBoxName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Blank or whitespace-only input, such as three spaces, disables OK; the text that is
            // saved is not trimmed.
            this.ButtonOK.IsEnabled = this.TextBoxName.Text.Trim() != string.Empty;
        }

        #region Button Method
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.DeviceName = this.TextBoxName.Text;
            Properties.Settings.Default.Save();

            MainWindow mw = Application.Current.MainWindow as MainWindow;

            string msg = new JsonFactory().GetDeviceNameJson();
            (mw.DataContext as ServiceManager).SendCommend(msg);

            (mw.DataContext as ServiceManager).DeviceName = Properties.Settings.Default.DeviceName;

            this.Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion
    }
}
