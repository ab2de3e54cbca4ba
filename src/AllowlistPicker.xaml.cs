/*
 * Shows a dialog that lists installed applications so the user can tick each one on or off, seeded
 * with the paths passed in. The constructor starts a background scan with the inputs disabled and
 * an overlay shown. The scan results fill InstalledAppList, and ApplyFilter builds FilteredAppList
 * from them. Clicking a row flips that item's IsAllowed, so the caller reads the choices from
 * InstalledAppList after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace LormeLix
{
    public partial class AllowlistPicker : WindowNotifier
    {
        public ObservableCollection<InstalledAppItem> InstalledAppList { get; set; } = new ObservableCollection<InstalledAppItem>();

        /// <summary>
        /// The setter is private and raises the change notification through SetField, because
        /// ApplyFilter replaces the whole collection instead of editing it.
        /// </summary>
        public ObservableCollection<InstalledAppItem> FilteredAppList
        {
            get => _filteredAppList;
            private set => SetField(ref _filteredAppList, value, nameof(FilteredAppList));
        }

        private readonly List<string> _initialAllowedPaths;
        /// <summary>
        /// Set by the Closed handler and checked after the await, so a window that has already
        /// closed gets no results and its controls are not re-enabled.
        /// </summary>
        private bool _isClosed;
        
        private ObservableCollection<InstalledAppItem> _filteredAppList = new ObservableCollection<InstalledAppItem>();

        public AllowlistPicker(IEnumerable<string> currentAllowedPaths = null)
        {
            // The caller's sequence is copied into a new list, and null becomes an empty list.
            _initialAllowedPaths = currentAllowedPaths != null ? new List<string>(currentAllowedPaths) : new List<string>();
            InitializeComponent();
            DataContext = this;
            Closed += (s, e) => _isClosed = true;
            // This call is not awaited, so the constructor returns while the scan is still
            // running.
            LoadInstalledApplicationsAsync();
        }

        private async Task LoadInstalledApplicationsAsync()
        {
            SearchTextBox.IsEnabled = false;
            ButtonConfirm.IsEnabled = false;
            LoadingOverlay.Visibility = Visibility.Visible;

            try
            {
                // The scan runs on a worker thread, and the await resumes on the UI thread before
                // the collections and controls are touched.
                var items = await Task.Run(() => InstalledAppHelper.CollectAllApps(_initialAllowedPaths));
                WebRtc.NET.Utils.Util.ApplyLocalizedNameOverrides(items);
                // Results are applied unless the window has been closed, even when collection
                // finishes before the window is shown.
                if (_isClosed)
                {
                    return;
                }

                InstalledAppList.Clear();
                foreach (var item in items)
                {
                    InstalledAppList.Add(item);
                }
                ApplyFilter(SearchTextBox.Text);
            }
            finally
            {
                if (!_isClosed)
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    SearchTextBox.IsEnabled = true;
                    ButtonConfirm.IsEnabled = true;
                }
            }
        }

        private void ApplyFilter(string keyword)
        {
            // A case-insensitive substring test on either name, so "note" matches an ExeName of
            // "Notepad.exe". Empty or whitespace input keeps every item.
            var filtered = string.IsNullOrWhiteSpace(keyword)
                ? InstalledAppList
                : InstalledAppList.Where(a =>
                    a.LocalizedName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    a.ExeName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            FilteredAppList = new ObservableCollection<InstalledAppItem>(filtered);
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter(SearchTextBox.Text);
        }

        private void AppItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is InstalledAppItem item)
            {
                // Both lists hold the same item instances, so the toggle shows in the filtered
                // view and in InstalledAppList alike.
                item.IsAllowed = !item.IsAllowed;
            }
        }

        private void ButtonConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
