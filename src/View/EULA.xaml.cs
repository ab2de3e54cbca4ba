/*
 * Shows the license text and enables its accept control only while the text is scrolled to the
 * very bottom. The three bool properties raise PropertyChanged only when their value changes. The
 * window is its own binding source, and the scroll handler sets IsBarAtBottom and IsButtonEnabled
 * together from the scroll position. The text direction follows the current culture.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace LormeLix.View
{
    public partial class EULA : Window, INotifyPropertyChanged
    {
        public LormeLix.Style.EULACommand EULAcommand { get; set; }
        

        private bool _isbuttonchecked;
        private bool _isbuttonenabled;
        private bool _isbaratBottom;

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Notifies bindings of one property by name, so callers must pass the exact property name.
        /// </summary>
        private void OnPropertyChanged(string propName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public bool IsButtonChecked
        {
            get { return _isbuttonchecked; }
            set
            {
                if (_isbuttonchecked != value)
                {
                    _isbuttonchecked = value;
                    OnPropertyChanged("IsButtonChecked");
                }
            }
        }

        public bool IsButtonEnabled
        {
            get { return _isbuttonenabled; }
            set
            {
                if (_isbuttonenabled != value)
                {
                    _isbuttonenabled = value;
                    OnPropertyChanged("IsButtonEnabled");
                }
            }
        }

        public bool IsBarAtBottom
        {
            get { return _isbaratBottom; }
            set
            {
                if (_isbaratBottom != value)
                {
                    _isbaratBottom = value;
                    OnPropertyChanged("IsBarAtBottom");
                }
            }
        }

        public EULA()
        {
            // Created before InitializeComponent and before the DataContext is set, so bindings to
            // it find an instance when first evaluated.
            EULAcommand = new LormeLix.Style.EULACommand();
            this.InitializeComponent();
            this.DataContext = this;
            this.EULA_Text.FlowDirection = System.Globalization.CultureInfo.CurrentCulture.TextInfo.IsRightToLeft == true ?
                System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer s = sender as ScrollViewer;
            // Events with no vertical movement, such as a horizontal scroll, leave both flags as
            // they are.
            if (e.VerticalChange != 0 && s != null)
            {
                // The comparison is exact: with a ScrollableHeight of 500, an offset of 500
                // enables the button, and scrolling back to 499 disables it again.
                if (s.VerticalOffset == s.ScrollableHeight)
                {
                    IsBarAtBottom = true;
                    IsButtonEnabled = true;
                    OnPropertyChanged("IsButtonEnabled");
                }
                else
                {
                    IsBarAtBottom = false;
                    IsButtonEnabled = false;
                    OnPropertyChanged("IsButtonEnabled");
                }
            }
        }
    }
}
