using System.Windows;

namespace LormeLix.View
{
    /// <summary>
    /// Asks this device's user whether another client may cast (name, what it casts and, for
    /// media, its URL). IsApprove is true for Approve, false for Deny, and stays null when the
    /// dialog is closed otherwise (by the title bar or by DialogManager opening another one).
    /// </summary>
    public partial class ApproveCastDialog : Window
    {
        public bool? IsApprove { get; private set; }

        public ApproveCastDialog(string name, string category, string url)
            : this(Properties.Resources.Dialog_Approve_Cast_Title, Properties.Resources.Dialog_Approve_Cast_Description, name,
                  string.IsNullOrEmpty(url) ? category : category + "\n" + url)
        {
        }

        protected ApproveCastDialog(string title, string description, string name, string detail)
        {
            InitializeComponent();
            Title = title;
            TextBlockName.Text = name;
            TextBlockDescription.Text = description;
            TextBlockDetail.Text = detail;
            TextBlockDetail.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
            ButtonApprove.Content = Properties.Resources.Dialog_Approve_Approve;
            ButtonDeny.Content = Properties.Resources.Dialog_Approve_Deny;
        }

        private void ButtonApprove_Click(object sender, RoutedEventArgs e)
        {
            IsApprove = true;
            DialogResult = true;
        }

        private void ButtonDeny_Click(object sender, RoutedEventArgs e)
        {
            IsApprove = false;
            DialogResult = false;
        }
    }
}
