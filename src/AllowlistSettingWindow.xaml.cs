/*
 * Edits a local copy of the ServiceManager's allowlist and writes it back only when the user
 * saves. AllowlistedApps starts with an AddButtonItem placeholder, followed by one item for each
 * saved entry whose exe still exists; the icons load in the background. The Add button opens
 * AllowlistPicker and merges what it returns. The enable toggle is forced off whenever no app
 * remains. Save replaces the manager's entries and rewrites the persisted settings. If the
 * allowlist was already on and stays on during a non-window capture, Save also hands the old and
 * new paths to Picker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LormeLix
{
    /// <summary>
    /// A marker type with no members that sits in the bound collection next to the apps. Every
    /// place that reads the apps filters it out with OfType&lt;InstalledAppItem&gt;.
    /// </summary>
    internal class AddButtonItem { }

    public partial class AllowlistSettingWindow : WindowNotifier
    {
        public ObservableCollection<object> AllowlistedApps { get; set; } = new ObservableCollection<object>() { new AddButtonItem() };

        private readonly MainWindow _main;
        
        private readonly ServiceManager _manager;
        
        private bool _localAllowListEnable;

        public bool LocalAllowListEnable
        {
            get => _localAllowListEnable;
            set => SetField(ref _localAllowListEnable, value, nameof(LocalAllowListEnable));
        }

        public AllowlistSettingWindow(bool forceDefaultChecked = false)
        {
            _main = Application.Current.MainWindow as MainWindow;
            _manager = _main?.DataContext as ServiceManager;

            // With no ServiceManager, the constructor logs an error and returns before
            // InitializeComponent.
            if (_manager == null)
            {
                WebRtc.NET.Utils.Log.srvlog.Error("AllowlistSettingWindow fail in construction due to ServiceManager is null");
                return;
            }
            
            InitializeComponent();
            DataContext = this;
            LocalAllowListEnable = _manager.AllowListEnable;
            foreach (AllowlistEntry entry in _manager.AllowlistedExePaths)
            {
                // Entries whose file is gone are left out here, so the next save drops them from
                // the manager and from the settings.
                if (!File.Exists(entry.ExecutablePath))
                {
                    WebRtc.NET.Utils.Log.srvlog.Warn($"AllowlistSettingWindow skip missing exe, name: {entry.Name}, path: {entry.ExecutablePath}");
                    continue;
                }
                var item = new InstalledAppItem
                {
                    Name = entry.Name,
                    LocalizedName = entry.LocalizedName,
                    ExecutablePath = entry.ExecutablePath,
                    IconImage = null
                };
                AllowlistedApps.Add(item);
                WebRtc.NET.Utils.Log.srvlog.Info($"AllowlistSettingWindow load app name :{entry.Name}, path :{entry.ExecutablePath}");
                // A copy made for each iteration, so each background lambda captures its own
                // entry's path.
                var capturedPath = entry.ExecutablePath;
                // The continuation runs on the UI synchronization context, so IconImage is set on
                // the UI thread. A faulted or cancelled lookup leaves the icon null.
                System.Threading.Tasks.Task.Run(() => AppIconHelper.GetIconImage(capturedPath))
                    .ContinueWith(t =>
                    {
                        if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                            item.IconImage = t.Result;
                    }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            }

            // Subscribed after the initial fill, so loading does not run the toggle check once per
            // item; the single call below covers the loaded state.
            AllowlistedApps.CollectionChanged += AllowlistedApps_CollectionChanged;
            UpdateAllowListToggleState();

            // This is applied after the empty-list check, so the toggle can show on even with no
            // apps, until the collection next changes.
            if (forceDefaultChecked)
            {
                LocalAllowListEnable = true;
            }
        }
        
        private void AllowlistedApps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateAllowListToggleState();
        }
        
        private void UpdateAllowListToggleState()
        {
            // This only ever turns the toggle off. Adding apps does not turn it back on.
            if (AllowlistedApps.OfType<InstalledAppItem>().Count() == 0)
            {
                LocalAllowListEnable = false;
            }
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            // apply to manager state
            var oldPaths = _manager.AllowlistedExePaths.Select(ae => ae.ExecutablePath).ToList();
            // Compared here, before the manager's flag is overwritten further down.
            var enableChanged = _manager.AllowListEnable != LocalAllowListEnable;
            
            _manager.AllowlistedExePaths.Clear();

            // The setting is rebuilt from scratch with one "LocalizedName|ExecutablePath" string
            // per app, for example "Notes|C:\Apps\notes.exe".
            Properties.Settings.Default.AllowlistPaths = new System.Collections.Specialized.StringCollection();
            foreach (InstalledAppItem item in AllowlistedApps.OfType<InstalledAppItem>())
            {
                if (string.IsNullOrWhiteSpace(item.ExecutablePath))
                {
                    continue;
                }

                WebRtc.NET.Utils.Log.srvlog.Info($"AllowlistSettingWindow save app name: {item.Name}, path: {item.ExecutablePath}");
                _manager.AllowlistedExePaths.Add(new AllowlistEntry
                {
                    Name = item.Name,
                    LocalizedName = item.LocalizedName,
                    ExecutablePath = item.ExecutablePath
                });
                // Entries with an empty or whitespace path are skipped both here and in the
                // manager list.
                Properties.Settings.Default.AllowlistPaths.Add($"{item.LocalizedName}|{item.ExecutablePath}");
            }

            Properties.Settings.Default.Save();
            _manager.AllowListEnable = LocalAllowListEnable;

            // The affinity update runs only when the flag did not change, the allowlist is on, and
            // the capture target has a handle but is not a window.
            if (!enableChanged && _manager.AllowListEnable &&
                _manager.CaptureItem.Handle != IntPtr.Zero && !_manager.CaptureItem.IsWindow)
            {
                var newPaths = _manager.AllowlistedExePaths.Select(ae => ae.ExecutablePath).ToList();
                // Receives both the old and the new path lists. The call is not awaited before the
                // dialog closes.
                Picker.ApplyAllowlistAffinityUpdateAsync(oldPaths, newPaths);
            }
            
            DialogResult = true;
            Close();
        }
        
        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            // The picker receives the current non-empty paths of the listed apps.
            var picker = new AllowlistPicker(
                AllowlistedApps.OfType<InstalledAppItem>().Select(a => a.ExecutablePath)
                    .Where(p => !string.IsNullOrWhiteSpace(p)).ToList());
            if (picker.ShowDialog() != true)
            {
                return;
            }

            // Ticked apps whose path is not already listed (compared case-insensitively) are added
            // as new objects, so this window does not share the picker's instances.
            var selected = picker.InstalledAppList.Where(x =>
                x.IsAllowed && !string.IsNullOrWhiteSpace(x.ExecutablePath) &&
                !AllowlistedApps.OfType<InstalledAppItem>().Any(a =>
                    string.Equals(a.ExecutablePath, x.ExecutablePath, StringComparison.OrdinalIgnoreCase))).ToList();

            foreach (var item in selected)
            {
                AllowlistedApps.Add(new InstalledAppItem
                {
                    Name = item.Name,
                    LocalizedName = item.LocalizedName,
                    ExecutablePath = item.ExecutablePath,
                    IconImage = item.IconImage
                });
                WebRtc.NET.Utils.Log.srvlog.Info($"AllowlistSettingWindow add app name: {item.Name}, path: {item.ExecutablePath}");
            }

            // Every unticked app is removed from the local list by a case-insensitive path match,
            // so the picker can take away existing entries as well as add them.
            var deselected = picker.InstalledAppList.Where(x => !x.IsAllowed && !string.IsNullOrWhiteSpace(x.ExecutablePath)).ToList();
            foreach (var item in deselected)
            {
                var existing = AllowlistedApps.OfType<InstalledAppItem>()
                    .FirstOrDefault(a => string.Equals(a.ExecutablePath, item.ExecutablePath, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    AllowlistedApps.Remove(existing);
                }
            }

            // Any entry whose path the picker did not list at all is removed. A null path never
            // matches the set, so such entries go too.
            var installedPaths = new HashSet<string>(
                picker.InstalledAppList.Where(x => !string.IsNullOrWhiteSpace(x.ExecutablePath)).Select(x => x.ExecutablePath),
                StringComparer.OrdinalIgnoreCase);
            foreach (var stale in AllowlistedApps.OfType<InstalledAppItem>()
                .Where(a => !installedPaths.Contains(a.ExecutablePath))
                .ToList())
            {
                AllowlistedApps.Remove(stale);
            }

            // A last pass drops entries whose exe no longer exists on disk.
            foreach (var item in AllowlistedApps.OfType<InstalledAppItem>()
                         .Where(a => !File.Exists(a.ExecutablePath)).ToList())
            {
                WebRtc.NET.Utils.Log.srvlog.Warn($"AllowlistSettingWindow remove missing exe after AllowlistPicker page, name: {item.Name}, path: {item.ExecutablePath}");
                AllowlistedApps.Remove(item);
            }
        }

        private void ButtonRemoveAllowedApp_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext identifies the row. Anything that is not an app
            // item is ignored, including the add placeholder.
            if (!((sender as FrameworkElement)?.DataContext is InstalledAppItem item)) return;
            
            AllowlistedApps.Remove(item);
        }
    }
}
