using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LormeLix.View
{
    public partial class PasswordDialog : Window
    {
        public static string TagRed = "Red";

        public PasswordDialog()
        {
            InitializeComponent();
        }

        private void TextBoxPassword_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]");
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel disconnects the service manager first. It still closes the dialog with
            // DialogResult true.
            var manager = (Application.Current.MainWindow as MainWindow)?.DataContext as ServiceManager;
            manager.Disconnect();
            DialogResult = true;
        }

        /// <summary>
        /// A digit from the top row or the numpad fills the first empty box. Backspace clears the
        /// box just before the first empty one, or the last box when all four are filled.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var wasFull = Tb4.Text != string.Empty;
            foreach (TextBox tb in StackPanelPassword.Children)
            {
                if (tb.Text == string.Empty)
                {
                    if (e.Key >= Key.D0 && e.Key <= Key.D9)
                    {
                        tb.Text = (e.Key - Key.D0).ToString();
                        break;
                    }
                    if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                    {
                        tb.Text = (e.Key - Key.NumPad0).ToString();
                        break;
                    }
                    if (e.Key == Key.Back && StackPanelPassword.Children.IndexOf(tb) > 0)
                    {
                        int index = StackPanelPassword.Children.IndexOf(tb) - 1;
                        (StackPanelPassword.Children[index] as TextBox).Text = string.Empty;
                    }
                    break;
                }
            }
            if (wasFull && e.Key == Key.Back)
            {
                Tb4.Text = string.Empty;
            }
            // Typing a first digit again after a wrong PIN hides the message and clears the red
            // tags. Those tags drive the red border style.
            if (Tb1.Text != string.Empty)
            {
                TextBlockWrong.Visibility = Visibility.Hidden;
                foreach (TextBox tb in StackPanelPassword.Children)
                {
                    tb.Tag = null;
                }
            }
            // The four boxes give the PIN in order: 1, 2, 3, 4 sends "1234". It is sent once, by
            // the key that fills the fourth box.
            if (!wasFull && Tb4.Text != string.Empty)
            {
                TextBlockWrong.Visibility = Visibility.Hidden;
                var password = Tb1.Text + Tb2.Text + Tb3.Text + Tb4.Text;
                var json = new JsonFactory().GetConnectPasswordJson(password);
                var manager = (Application.Current.MainWindow as MainWindow)?.DataContext as ServiceManager;
                manager.SendCommend(json);
            }
        }
    }
}
