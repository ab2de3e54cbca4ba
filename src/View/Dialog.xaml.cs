/*
 * A modal message window whose four constructors each switch on a different set of its parts: a
 * single confirm button, one side button, a read-only text with a confirm button, or two side
 * buttons with an optional input box. The confirm and left buttons close it with DialogResult true
 * and the right button with false. While the input box is in use, the left button is enabled only
 * when the box holds text.
 */
using System.Windows;
using System.Windows.Controls;

namespace LormeLix.View
{
    public partial class Dialog : Window
    {
        public Dialog(string title, string message, string buttonContent = "OK", bool hasGif = false)
        {
            InitializeComponent();
            Title = title;
            TextBlock.Text = message;
            TextBox.Visibility = Visibility.Collapsed;
            LeftButton.Visibility = Visibility.Collapsed;
            RightButton.Visibility = Visibility.Collapsed;
            OkButton.Visibility = Visibility.Visible;
            // The default "OK" is replaced by the localized resource text; any other caption is
            // shown exactly as passed.
            OkButton.Content = buttonContent == "OK" ? Properties.Resources.Dialog_OK : buttonContent;
            GifImage.Visibility = hasGif ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// When left is true, only the left button shows, and it returns true; when left is false,
        /// only the right button shows, and it returns false. Both get the same caption, so the
        /// hidden one's caption never matters.
        /// </summary>
        public Dialog(string title, string message, bool left, string ButtonContent)
        {
            InitializeComponent();
            Title = title;
            TextBlock.Text = message;
            TextBox.Visibility = Visibility.Collapsed;
            LeftButton.Visibility = left ? Visibility.Visible : Visibility.Collapsed;
            RightButton.Visibility = left ? Visibility.Collapsed : Visibility.Visible;
            LeftButton.Content = ButtonContent;
            RightButton.Content = ButtonContent;
        }

        public Dialog(bool hasTextBlock, string title, string message, string editMessage, string buttonContent = "OK")
        {
            InitializeComponent();
            Title = title;
            TextBlock.Text = message;
            TextBlock.Visibility = hasTextBlock ? Visibility.Visible : Visibility.Collapsed;
            TextBox.Text = editMessage;
            // The text box shows editMessage as borderless read-only text, and the message block
            // above it can be hidden.
            TextBox.BorderThickness = new Thickness(0);
            TextBox.IsReadOnly = true;
            LeftButton.Visibility = Visibility.Collapsed;
            RightButton.Visibility = Visibility.Collapsed;
            OkButton.Visibility = Visibility.Visible;
            OkButton.Content = buttonContent == "OK" ? Properties.Resources.Dialog_OK : buttonContent;
        }

        public Dialog(string title, string message, string leftButtonContent, string rightButtonContent, bool hasTextBox = false)
        {
            InitializeComponent();
            Title = title;
            TextBlock.Text = message;
            TextBox.Visibility = hasTextBox ? Visibility.Visible : Visibility.Collapsed;
            LeftButton.Content = leftButtonContent;
            RightButton.Content = rightButtonContent;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing one character enables the left button, and deleting it disables the button
            // again, so an empty entry cannot be confirmed.
            if (TextBox.Text != "")
            {
                LeftButton.IsEnabled = true;
            }
            else
            {
                LeftButton.IsEnabled = false;
            }
        }

    }
}
