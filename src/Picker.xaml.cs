/*
 * Lets the user choose a monitor or an application window to mirror, and manages an allowlist that
 * hides every other window from screen capture through per-window display affinity. The
 * constructor reads its starting state from the ServiceManager held in the main window's
 * DataContext. It places the window near its owner in DIPs, then re-centers it in physical pixels
 * once the HWND exists. Item selections drive IsMonitorChecked, IsWindowAppChecked and
 * IsButtonEnabled, and the Cast handler hands the choice to subscribers through the two events
 * before closing. The static allowlist methods turn executable paths into process IDs, walk every
 * top-level window and set each window's affinity. Each write is guarded by a per-window decision
 * version, and the persisted AllowListSessionActive setting records whether exclusion is in force.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Xml.Linq;
using LormeLix.Properties;
using LormeLix.Service;
using LormeLix.Service.ScreenCapture;
using WebRtc.NET.Utils;
using static LormeLix.Service.WindowHandler;

namespace LormeLix
{
	public partial class Picker : WindowNotifier
	{
		/// <summary>
		/// Taken from Application.Current.MainWindow and dereferenced right away, so the picker can
		/// only be built while the main window is a MainWindow whose DataContext is a
		/// ServiceManager.
		/// </summary>
		private MainWindow _main;
		private ServiceManager _manager;
		/// <summary>
		/// Backs the "save monitor" checkbox. It reaches the manager only when
		/// SavePreferredMonitorIfChecked runs.
		/// </summary>
		private bool _selectPreferredMonitor;
		/// <summary>
		/// Becomes true when the allowlist setting window closes with a true result, and is cleared
		/// by Cast and Cancel. While true, it forces the Cast button on for the monitor already
		/// being captured.
		/// </summary>
		private bool _isReturnedFromAllowlistSetting = false;
		/// <summary>
		/// Snapshot of the allowlist toggle taken in the constructor.
		/// UpdateButtonStateForSameMonitor compares against it to detect a change made in this
		/// session.
		/// </summary>
		private bool _initialAllowListEnabledAtOpen;
		private bool _isFirstTimeEnterPicker;

		/// <summary>
		/// Both events are raised just before the picker closes. Subscribers receive the selected
		/// MirrorItem.
		/// </summary>
		public event Action<MirrorItem> WindowAppSelected;
		public event Action<MirrorItem> MonitorSelected;
		public MirrorItem SelectItem { get; set; }
		/// <summary>
		/// The setter also re-evaluates the button, because ticking the checkbox counts as a change
		/// even when the monitor already being captured is picked again.
		/// </summary>
		public bool SelectPreferredMonitor
		{
			get { return _selectPreferredMonitor; }
			set
			{
				SetField(ref _selectPreferredMonitor, value);
				UpdateButtonStateForSameMonitor();
			}
		}

		/// <summary>
		/// Acts only when the selection is a monitor-type item with the same handle as the current
		/// capture item, and otherwise leaves IsButtonEnabled untouched. Example: the user re-picks
		/// the monitor already being captured and changes nothing, so the result is false; ticking
		/// the save checkbox makes the two checkbox values differ, so the result is true.
		/// </summary>
		private void UpdateButtonStateForSameMonitor()
		{
			if (SelectItem != null && SelectItem.ItemType != MirrorItem.Type.Window && SelectItem.Handle == _manager.CaptureItem.Handle)
			{
				Log.srvlog.Info($"[UpdateButtonStateForSameMonitor] SelectItem.Handle: {SelectItem.Handle}, CaptureItem.Handle: {_manager.CaptureItem.Handle}, " +
					$"ExtendScreenHandle: {_manager.ExtendScreenHandle}, CheckBoxSaveMonitor: {SelectPreferredMonitor}, manager.SelectPreferredMonitor: {_manager.SelectPreferredMonitor}, " +
					$"IsAllowListEnabled: {IsAllowListEnabled}, initialAllowListEnabledAtOpen: {_initialAllowListEnabledAtOpen}");
				IsButtonEnabled = _isReturnedFromAllowlistSetting ||
					(SelectPreferredMonitor != _manager.SelectPreferredMonitor || IsAllowListEnabled != _initialAllowListEnabledAtOpen);
			}
		}

		/// <summary>
		/// The count appears only when the allowlist is on and non-empty, for example "label(3)".
		/// Otherwise the plain resource text is shown.
		/// </summary>
		private void UpdateAllowListText()
		{
			var allowedExePathCount = _manager.AllowlistedExePaths.Count;
			if (allowedExePathCount != 0 && IsAllowListEnabled)
				AllowlistLabelText = $"{Properties.Resources.App_Allow_List}({allowedExePathCount})";
			else
				AllowlistLabelText = $"{Properties.Resources.App_Allow_List}";
		}

		public ObservableCollection<MirrorItem> WindowAppList { get; set; } = new ObservableCollection<MirrorItem>();
		public ObservableCollection<MirrorItem> MonitorList { get; set; } = new ObservableCollection<MirrorItem>();

		public Picker()
		{
			this.InitializeComponent();

			// Binds the XAML to the picker's own properties rather than to the manager.
			this.DataContext = this;
			this.Closed += Picker_Closed;
			// The HWND only exists after SourceInitialized, so physical-pixel centering has to
			// wait for this event.
			this.SourceInitialized += Picker_SourceInitialized;

			// Hooked before any items are added, so every item added later gets its IsSelected
			// listener.
			WindowAppList.CollectionChanged += WindowAppList_CollectionChanged;
			MonitorList.CollectionChanged += MonitorList_CollectionChanged;

			this._main = Application.Current.MainWindow as MainWindow;
			this._manager = (_main.DataContext as ServiceManager);
			// _manager must be assigned before the property setters below run, since
			// SelectPreferredMonitor's setter can read it.
			this.CaptureItem = _manager.CaptureItem;
			this.SelectPreferredMonitor = _manager.SelectPreferredMonitor;
			// Writes the backing fields directly, so the IsAllowListEnabled setter's side effects
			// (writing back to the manager and refreshing the label) do not run here.
			this._isAllowListEnabled = _manager.AllowListEnable;
			this._isPreloadingDefaultApps = _manager.IsPreloadingDefaultApps;
			this._manager.PropertyChanged += Manager_PropertyChanged;

			#region Fix UI issue of Allowlist, not delete this part, prevent from UI issue again.
			this._isFirstTimeEnterPicker = Properties.Settings.Default.IsFirstTimeEnterPicker;
			if (_manager?.AllowlistedExePaths != null)
			{
				_manager.AllowlistedExePaths.CollectionChanged += AllowlistedExePaths_CollectionChanged;
			}
			// With the flag set, an empty path list forces the toggle off; otherwise the manager's
			// value is used. Either way the assignment goes through the setter, which refreshes
			// the label.
			UpdateAllowlistStatus(updateEnableFlag: true); // Sync AllowlistLabelText to the correct count and state
			// Taken after the sync, so the snapshot reflects the corrected toggle value rather
			// than the raw manager value.
			this._initialAllowListEnabledAtOpen = IsAllowListEnabled;
			#endregion

			// On the first opening the picker is owned by the main window and the Cast button
			// starts enabled. In later states it is owned by the capture canvas. Owner must be set
			// before positioning, which reads it.
			if (_manager.PickerState == ServiceManager.State.FirstOn)
			{
				Owner = _main;
				IsButtonEnabled = true;
			}
			else
			{
				Owner = _manager.ClientCanvas;
			}

			PositionPickerNearOwnerInDip();
		}

		/// <summary>
		/// Positions the picker relative to the owner using DIP coordinates.
		/// This provides a reasonable initial position that works for both small WPF owners (MainWindow)
		/// and large multi-monitor overlays (ClientCanvas). The position will be refined in
		/// CenterPickerOnOwnerByPhysicalPixels once the HWND and per-monitor DPI are available.
		/// </summary>
		private void PositionPickerNearOwnerInDip()
		{
			// Centers in DIPs. Example: owner Left 100, ActualWidth 800 and picker Width 400 give
			// Left = 100 + (800 - 400) / 2 = 300. The same formula applies vertically.
			this.Left = Owner.Left + ((Owner.ActualWidth - this.Width) / 2);
			this.Top = Owner.Top + ((Owner.ActualHeight - this.Height) / 2);
			Log.srvlog.Info($"[PickerDiag] PositionPickerNearOwnerInDip result: this.Left = {this.Left}, this.Top = {this.Top}");
		}

		/// <summary>
		/// Centers the picker on the owner window using physical pixel coordinates to ensure
		/// accurate positioning across multi-monitor setups with different DPI scaling.
		/// This implementation uses Win32 APIs to bypass WPF's DPI-unaware coordinate conversion,
		/// calculating the center in physical pixels and applying it directly via SetWindowPos.
		/// Reference: https://learn.microsoft.com/en-us/windows/win32/hidpi/setting-the-default-dpi-awareness-for-a-process
		/// Reference: https://github.com/dotnet/wpf/issues/10021
		/// Reference: https://github.com/dotnet/wpf/issues/4127
		/// Reference: https://stackoverflow.com/questions/3286175/how-do-i-use-setwindowpos
		/// </summary>
		private const uint SwpNoSize = 0x0001;
		/// <summary>
		/// Combined, the three flags make SetWindowPos change only the position: the size and Z
		/// order are kept and the window is not activated.
		/// </summary>
		private const uint SwpNoZOrder = 0x0004;
		private const uint SwpNoActivate = 0x0010;

		/// <summary>
		/// SetLastError is true so that Marshal.GetLastWin32Error can report why a failed call
		/// failed.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SetWindowPos(
			IntPtr hWnd,
			IntPtr hWndInsertAfter,
			int X,
			int Y,
			int cx,
			int cy,
			uint uFlags);

		/// <summary>
		/// Re-centers the picker on the owner window using physical pixel coordinates.
		/// Called after the window's HWND is available and DPI information is accurate.
		/// Gets physical rectangles for both owner and picker windows, calculates center,
		/// and applies via SetWindowPos to ensure correct multi-monitor positioning.
		/// </summary>
		private void CenterPickerOnOwnerByPhysicalPixels()
		{
			LogPositionDiagnostics();

			// Both handles are read through WindowInteropHelper. The picker's handle is valid here
			// because this runs from SourceInitialized.
			IntPtr ownerHandle = new WindowInteropHelper(Owner).Handle;
			IntPtr pickerHandle = new WindowInteropHelper(this).Handle;

			// Get the physical elements from both the owner and the picker
			bool ownerOk = Util.GetWindowRect(ownerHandle, out Util.Rect ownerRect);
			// Returning early on either failure leaves the DIP position from the constructor in
			// place.
			if (!ownerOk)
			{
				Log.srvlog.Error("[PickerDiag] CenterPickerOnOwnerByPhysicalPixels: GetWindowRect for ownerHandle failed, fallback to DIP position.");
				return;
			}

			bool pickerOk = Util.GetWindowRect(pickerHandle, out Util.Rect pickerRect);
			if (!pickerOk)
			{
				Log.srvlog.Error("[PickerDiag] CenterPickerOnOwnerByPhysicalPixels: GetWindowRect for pickerHandle failed, fallback to DIP position.");
				return;
			}

			int ownerWidth = ownerRect.Right - ownerRect.Left;
			int ownerHeight = ownerRect.Bottom - ownerRect.Top;
			int pickerWidth = pickerRect.Right - pickerRect.Left;
			int pickerHeight = pickerRect.Bottom - pickerRect.Top;

			// Calculate the top-left x, y of the window that should display in the middle
			int newLeft = ownerRect.Left + (ownerWidth - pickerWidth) / 2;
			int newTop = ownerRect.Top + (ownerHeight - pickerHeight) / 2;

			// Use the SetWindowPos API to directly set its physical position on the screen, and allow WPF's left, top properties to automatically sync that position.
			bool success = SetWindowPos(pickerHandle, IntPtr.Zero, newLeft, newTop, 0, 0,
				 SwpNoSize | SwpNoZOrder | SwpNoActivate);
			// A failure is only logged. The window then stays at the DIP position.
			if (!success)
			{
				int error = Marshal.GetLastWin32Error();
				Log.srvlog.Error($"[PickerDiag] SetWindowPos failed, Win32 error = {error}");
			}

			Log.srvlog.Info($"[PickerDiag] CenterPickerOnOwnerByPhysicalPixels result: physicalLeft = {newLeft}, physicalTop = {newTop}, " +
				$"pickerPhysicalWidth = {pickerWidth}, pickerPhysicalHeight = {pickerHeight}");
		}

		/// <summary>
		/// The window's HWND does not exist until its source is initialized.
		/// Re-center the picker on the owner window using physical pixels.
		/// </summary>
		private void Picker_SourceInitialized(object sender, EventArgs e)
		{
			Log.srvlog.Info($"[PickerDiag] Picker_SourceInitialized: this.Left = {this.Left}, this.Top = {this.Top}");
			CenterPickerOnOwnerByPhysicalPixels();
		}

		/// <summary>
		/// Diagnostic helper to log position-related information for troubleshooting picker positioning issues.
		/// </summary>
		private void LogPositionDiagnostics()
		{
			bool res = Util.GetWindowRect(
				new WindowInteropHelper(Owner).Handle,
				out Util.Rect rect);

			Log.srvlog.Info(
				$"[PickerDiag] Owner Type = {Owner.GetType().Name}, " +
				$"GetWindowRect ok = {res}, Left = {rect.Left}, " +
				$"Top = {rect.Top}, Right = {rect.Right}, Bottom = {rect.Bottom}, " +
				$"ExtendedDesktop = {_manager.ExtendedDesktop}, PickerState = {_manager.PickerState}"
			);
		}

		/// <summary>
		/// Subscribes each added item and unsubscribes each removed one, so only items currently in
		/// the list report selection changes.
		/// </summary>
		private void WindowAppList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (e.NewItems != null)
			{
				foreach (MirrorItem newItem in e.NewItems)
				{
					newItem.PropertyChanged += WindowAppList_PropertyChanged;
				}
			}
			if (e.OldItems != null)
			{
				foreach (MirrorItem oldItem in e.OldItems)
				{
					Log.srvlog.Info("e.OldItems: " + oldItem.Name);
					oldItem.PropertyChanged -= WindowAppList_PropertyChanged;
				}
			}
		}
		private void WindowAppList_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "IsSelected")
			{
				// Recomputed over the whole list, so deselecting one item keeps the flag true
				// while another remains selected. The setter then updates the button.
				IsWindowAppChecked = WindowAppList.Any(list => list.IsSelected == true);
			}
		}
		private void MonitorList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (e.NewItems != null)
			{
				foreach (MirrorItem newItem in e.NewItems)
				{
					newItem.PropertyChanged += MonitorList_PropertyChanged;
				}
			}
			if (e.OldItems != null)
			{
				foreach (MirrorItem oldItem in e.OldItems)
				{
					Log.srvlog.Info("e.OldItems: " + oldItem.Name);
					oldItem.PropertyChanged -= MonitorList_PropertyChanged;
				}
			}
		}
		private void MonitorList_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "IsSelected")
			{
				// Same rule as the window list, applied to monitors. The flag feeds
				// UpdateButtonState.
				IsMonitorChecked = MonitorList.Any(list => list.IsSelected == true);
			}
		}

		private void Picker_Closed(object sender, EventArgs e)
		{
			// Detaches the handlers this window attached to itself and to the long-lived manager.
			SourceInitialized -= Picker_SourceInitialized;
			_manager.PropertyChanged -= Manager_PropertyChanged;

			#region Fix UI issue of Allowlist, not delete this part, prevent from UI issue again.
			if (_manager?.AllowlistedExePaths != null)
			{
				_manager.AllowlistedExePaths.CollectionChanged -= AllowlistedExePaths_CollectionChanged;
			}
			#endregion

			// A zero capture handle means nothing is being mirrored after the picker closes, so
			// the main window's mirror toggle is turned off.
			if (_manager.CaptureItem.Handle == IntPtr.Zero)
				(Application.Current.MainWindow as MainWindow).ButtonMirror.IsChecked = false;
		}

		/// <summary>
		/// Clears every item in both lists. Through the IsSelected listeners, this sets both
		/// checked flags false and disables the button; the same-monitor check may then enable it
		/// again.
		/// </summary>
		private void RadioButtonMonitor_Click(object sender, RoutedEventArgs e)
		{
			foreach (var monitor in MonitorList)
			{
				monitor.IsSelected = false;
			}
			foreach (var app in WindowAppList)
			{
				app.IsSelected = false;
			}
			UpdateButtonStateForSameMonitor();
		}

		/// <summary>
		/// Same reset as the monitor tab, but without the same-monitor check, because window
		/// selections are not compared against it.
		/// </summary>
		private void RadioButtonWindowApp_Click(object sender, RoutedEventArgs e)
		{
			foreach (var monitor in MonitorList)
			{
				monitor.IsSelected = false;
			}
			foreach (var app in WindowAppList)
			{
				app.IsSelected = false;
			}
		}

		private void ButtonPickWindow_Click(object sender, RoutedEventArgs e)
		{
			// Each option is a RadioButton whose DataContext is its MirrorItem. A null cast leaves
			// the current selection unchanged.
			var selecteditem = (sender as RadioButton).DataContext as MirrorItem;
			if (selecteditem != null)
			{
				SelectItem = selecteditem;
				// Picking the window that is already being captured disables Cast.
				if (SelectItem.Handle == _manager.CaptureItem.Handle)
				{
					IsButtonEnabled = false;
				}
			}
		}

		private void ButtonPickMonitor_Click(object sender, RoutedEventArgs e)
		{
			var selectedItem = (sender as RadioButton).DataContext as MirrorItem;
			if (selectedItem != null)
			{
				SelectItem = selectedItem;
				UpdateButtonStateForSameMonitor();
			}
		}

		private void ButtonPickerCast_Click(object sender, RoutedEventArgs e)
		{
			// The flag from the setting window applies only until the picker is confirmed or
			// cancelled.
			_isReturnedFromAllowlistSetting = false;

			if (SelectItem != null)
			{
				// Window branch: turns off the preferred-monitor mode and stops the allowlist
				// window watcher. If an exclusion session is active with paths, it starts a
				// background reset of excluded windows, raises WindowAppSelected and closes.
				if (SelectItem.ItemType == MirrorItem.Type.Window)
				{
					_manager.SelectPreferredMonitor = false;

					_manager.StopAllowlistWindowCreateMonitor();
					// The reset runs in the background and is not awaited, so it may still be
					// running after the picker has closed.
					if (Properties.Settings.Default.AllowListSessionActive && _manager.AllowlistedExePaths.Count > 0)
						ResetAllowlistDisplayAffinityAsync(_manager.AllowlistedExePaths.Select(ae => ae.ExecutablePath).ToList());

					OnWindowAppSelected(this.SelectItem);

					Close();
					// Prevent the selection of the Monitor to staying in NextOn.
					// The result of applying the allowlist cannot be replaced by calling PickWindowApplication.
					if (_manager.PickerState == ServiceManager.State.NextOn)
					{
						_manager.IsChangeCaptureItem = true;
						_manager.ClientCanvas?.Close();
					}
				}
				else
				{
					// Choosing the extend-screen item while the extended desktop is off needs the
					// indirect display driver. The selection itself completes later in GetIdd, so
					// the picker stays open until the display settings change.
					if (SelectItem.Name == Properties.Resources.Window_Mirror_ExtendScreen && _manager.ExtendedDesktop == false)
					{
						if (Util.IsIddInstalled())
						{
							_manager.ExtendedDesktop = true;
							if (_manager.ExtendedDesktop == true)
							{
								Util.ExtendDisplays();
							}
							// GetIdd removes itself once it has run, so each subscription is
							// handled once.
							Microsoft.Win32.SystemEvents.DisplaySettingsChanged += GetIdd;
						}
						else
						{
							DialogManager.Register(new View.Dialog(Properties.Resources.Dialog_Idd_Title, Properties.Resources.Dialog_Idd_Description, "OK", false),
								DialogManager.Type.Others);
							DialogManager.Dialog.ShowDialog();
						}
					}
					else
					{
						// A negative index means the selection is not in MonitorList. The picker
						// then closes without raising any event.
						var selectedIndex = MonitorList.IndexOf(SelectItem);
						if (selectedIndex < 0)
						{
							Log.srvlog.Error($"ButtonPickerCast_Click cancelled due to selectedIndex < 0.");
							Close();
						}
						else
						{
							// Indirect-display items are stored as -2 instead of their list
							// position; GetIdd uses the same value. Example: the third regular
							// monitor in the list is saved as 2.
							var monitorIndex = SelectItem.ItemType == MirrorItem.Type.IndirectDisplay ? -2 : selectedIndex;
							bool isSameMonitor = SelectItem.Handle == _manager.CaptureItem.Handle;
							Log.srvlog.Info($"[ButtonPickerCast_Click] isSameMonitor: {isSameMonitor}, SelectItem.Handle: {SelectItem.Handle}, CaptureItem.Handle: {_manager.CaptureItem.Handle}, " +
								$"ExtendScreenHandle: {_manager.ExtendScreenHandle}, CheckBoxSaveMonitor: {SelectPreferredMonitor}, manager.SelectPreferredMonitor: {_manager.SelectPreferredMonitor}");

							// Saved before the same-monitor check, so a checkbox change is kept
							// even when no new capture starts.
							SavePreferredMonitorIfChecked(monitorIndex);
							// Re-picking the current monitor raises no event and just closes the
							// picker.
							if (isSameMonitor)
							{
								Close();
							}
							else
							{
								_manager.StartAllowlistWindowCreateMonitor();
								OnMonitorSelected(SelectItem);
								Close();
								// Prevent the selection of the Monitor to staying in NextOn.
								// The result of applying the allowlist cannot be replaced by calling PickWindowApplication.
								if (_manager.PickerState == ServiceManager.State.NextOn)
								{
									_manager.IsChangeCaptureItem = true;
									_manager.ClientCanvas?.Close();
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles DisplaySettingsChanged after the extended desktop is turned on. It looks up the
		/// named device; a zero monitor handle means it was not found, and the extended desktop is
		/// reset. Otherwise the pending selection takes the new handle and area and completes the
		/// same way as a monitor pick.
		/// </summary>
		private void GetIdd(object sender, EventArgs e)
		{
			Log.srvlog.Info($"DisplaySettingsChanged completed.");
			var device = MonitorEnumerationHelper.GetTargetDevice("InstaShare2Idd Device");
			if (device.Hmon == IntPtr.Zero)
			{
				Log.srvlog.Info("Can not find InstaShare2Idd Device, GetTargetDevice return handle: " + device.Hmon.ToString());
				_manager.ResetExtendedDesktop();
			}
			else
			{
				SelectItem.Handle = device.Hmon;
				SelectItem.Area = device.MonitorArea;

				_manager.ExtendScreenHandle = device.Hmon;
				SavePreferredMonitorIfChecked(-2);
				_manager.StartAllowlistWindowCreateMonitor();
				OnMonitorSelected(SelectItem);
				Close();
				// Prevent the selection of the Monitor to staying in NextOn.
				// The result of applying the allowlist cannot be replaced by calling PickWindowApplication.
				if (_manager.PickerState == ServiceManager.State.NextOn)
				{
					_manager.IsChangeCaptureItem = true;
					_manager.ClientCanvas?.Close();
				}
			}
			// Unsubscribes on both paths, so a later display change does not run this again.
			Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= GetIdd;
		}

		private void SavePreferredMonitorIfChecked(int monitorIndex)
		{
			// The checkbox value is always copied to the manager. The index is written only when
			// the box is checked, so unchecking it leaves the previous index stored.
			_manager.SelectPreferredMonitor = SelectPreferredMonitor;
			if (SelectPreferredMonitor)
				_manager.PreferredMonitorIndex = monitorIndex;
		}

		private void ButtonPickerCancel_Click(object sender, RoutedEventArgs e)
		{
			_isReturnedFromAllowlistSetting = false;
			// Cancelling from NextOn returns the manager to FirstOn before closing.
			if (_manager.PickerState == ServiceManager.State.NextOn)
			{
				_manager.PickerState = ServiceManager.State.FirstOn;
			}
			this.Close();
		}

		protected virtual void OnMonitorSelected(MirrorItem item)
		{
			MonitorSelected?.Invoke(item);
		}

		protected virtual void OnWindowAppSelected(MirrorItem item)
		{
			WindowAppSelected?.Invoke(item);
		}

		/// <summary>
		/// EnumWindows calls the delegate once for each top-level window; returning true continues
		/// the enumeration.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

		private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32")]
		private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

		/// <summary>
		/// Undoes exclusion for one window. It skips windows that are hidden and not minimized, and
		/// windows with no owning process. Only windows from non-allowed processes that are
		/// currently excluded are set back to the default affinity; windows from allowed processes
		/// are untouched.
		/// </summary>
		private static void ResetAllowlistToSingleWindow(IntPtr hWnd, HashSet<int> allowedPids)
		{
			try
			{
				if (!IsWindowVisible(hWnd) && !Util.IsIconic(hWnd))
					return;

				GetWindowThreadProcessId(hWnd, out int windowPid);
				if (windowPid == 0)
					return;

				if (!allowedPids.Contains(windowPid))
				{
					uint currentState = GetDisplayAffinity(hWnd);
					if (currentState == WdaExcludeFromCapture)
					{
						// A new decision version is issued and checked right away. If a newer
						// decision for the same window has superseded it, the write is skipped.
						long version = IssueDecisionVersion(hWnd);
						if (IsDecisionStale(hWnd, version))
						{
							Log.srvlog.Debug($"[Reset Allowlist] (Stale before write) hwnd={hWnd}, version={version} superseded, skip.");
							return;
						}
						bool result = SetDisplayAffinity(hWnd, WdaDefault, version);
						Log.srvlog.Info($"[Reset Allowlist] hwnd={hWnd}, pid={windowPid} reset to WdaDefault result={result}, version={version}");
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and swallowed so that one failing window does not stop the
				// enumeration.
				Log.srvlog.Error($"[Reset Allowlist] ResetAllowlistToSingleWindow error: {ex.Message}");
			}
		}

		private static void ResetAllowlistDisplayAffinityInternal(List<string> allowedExePaths)
		{
			// The PID set is built once, before enumeration, so processes started during the walk
			// are treated as not allowed.
			var allowedPids = BuildAllowedPids(allowedExePaths);
			Log.srvlog.Info("[ResetAllowlistDisplayAffinityInternal] EnumWindows start");

			EnumWindows((hWnd, lParam) =>
			{
				ResetAllowlistToSingleWindow(hWnd, allowedPids);
				return true;
			}, IntPtr.Zero);

			Log.srvlog.Info("[ResetAllowlistDisplayAffinityInternal] EnumWindows finished");
		}

		internal static void ResetAllowlistDisplayAffinityAsync(List<string> allowedExePaths)
		{
			// Runs on the thread pool and returns immediately. The session flag is cleared on the
			// UI thread only after the enumeration succeeds; if it throws, the flag stays set.
			Task.Run(() =>
			{
				try
				{
					Log.srvlog.Info("[ResetAllowlistDisplayAffinityAsync] start");
					ResetAllowlistDisplayAffinityInternal(allowedExePaths);
					Application.Current.Dispatcher.InvokeAsync(() =>
					{
						Properties.Settings.Default.AllowListSessionActive = false;
						Properties.Settings.Default.Save();
						Log.srvlog.Info("[ResetAllowlistDisplayAffinityAsync] set AllowListSessionActive to false.");
					});
				}
				catch (Exception e)
				{
					Log.srvlog.Error($"[ResetAllowlistDisplayAffinityAsync] exception: {e.ToString()}");
				}
			});
		}

		/// <summary>
		/// Synchronous variant: enumerates on the calling thread, then clears and saves the session
		/// flag directly.
		/// </summary>
		internal static void ResetAllowlistDisplayAffinity(List<string> allowedExePaths)
		{
			Log.srvlog.Info("[ResetAllowlistDisplayAffinity] start");
			ResetAllowlistDisplayAffinityInternal(allowedExePaths);
			Properties.Settings.Default.AllowListSessionActive = false;
			Properties.Settings.Default.Save();
			Log.srvlog.Info("[ResetAllowlistDisplayAffinity] set AllowListSessionActive to false.");
		}

		private static void ApplyAllowlistDisplayAffinityInternal(List<string> allowedExePaths)
		{
			var allowedPids = BuildAllowedPids(allowedExePaths);
			Log.srvlog.Info("[ApplyAllowlistDisplayAffinityInternal] EnumWindows start");

			EnumWindows((hWnd, lParam) =>
			{
				ApplyAllowlistToSingleWindow(hWnd, allowedPids);
				return true;
			}, IntPtr.Zero);

			Log.srvlog.Info("[ApplyAllowlistDisplayAffinityInternal] EnumWindows finished");
		}

		internal static void ApplyAllowlistDisplayAffinityAsync(List<string> allowedExePaths)
		{
			// The session flag is set and saved before the background work starts, so it stays set
			// even if the enumeration fails.
			Properties.Settings.Default.AllowListSessionActive = true;
			Properties.Settings.Default.Save();
			Log.srvlog.Info("[ApplyAllowlistDisplayAffinityAsync] set AllowListSessionActive to true.");

			Task.Run(() =>
			{
				try
				{
					Log.srvlog.Info("[ApplyAllowlistDisplayAffinityAsync] start");
					ApplyAllowlistDisplayAffinityInternal(allowedExePaths);
				}
				catch (Exception e)
				{
					Log.srvlog.Error($"[ApplyAllowlistDisplayAffinityAsync] exception: {e.ToString()}");
				}
			});
		}

		internal static void ApplyAllowlistAffinityUpdateAsync(List<string> oldPaths, List<string> newPaths)
		{
			// Compares the lists as case-insensitive sets. Example: old {a.exe} and new {A.EXE}
			// differ in neither direction, so the method returns; old {a.exe} and new {a.exe,
			// b.exe} re-apply using the full new list.
			bool isExclusionAdded = oldPaths.Except(newPaths, StringComparer.OrdinalIgnoreCase).Any();
			bool isNewAllowedAdded = newPaths.Except(oldPaths, StringComparer.OrdinalIgnoreCase).Any();

			if (!isExclusionAdded && !isNewAllowedAdded)
				return;

			Task.Run(() =>
			{
				try
				{
					Log.srvlog.Info("[ApplyAllowlistAffinityUpdateAsync] start");
					ApplyAllowlistDisplayAffinityInternal(newPaths);
				}
				catch (Exception e)
				{
					Log.srvlog.Error($"[ApplyAllowlistAffinityUpdateAsync] exception: {e.ToString()}");
				}
			});
		}

		/// <summary>
		/// Trims and skips blank entries, then records both the full path and the bare file name of
		/// each. A process is allowed if its exe path matches a full path, or its file name matches
		/// any entry's file name. So "x.exe" listed in one folder also admits x.exe running from
		/// any other folder.
		/// </summary>
		private static HashSet<int> BuildAllowedPids(List<string> allowedExePaths)
		{
			var allowedFullPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var allowedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (var exePath in allowedExePaths)
			{
				if (string.IsNullOrWhiteSpace(exePath))
					continue;

				string normalizedPath = exePath.Trim();
				allowedFullPaths.Add(normalizedPath);

				string fileName = Path.GetFileName(normalizedPath);
				if (!string.IsNullOrEmpty(fileName))
				{
					allowedFileNames.Add(fileName);
				}
			}

			var allowedPids = new HashSet<int>();

			foreach (var process in Process.GetProcesses())
			{
				try
				{
					// Processes whose path cannot be read are skipped. Per-process exceptions are
					// logged so the scan continues.
					string processExePath = GetProcessExePath(process.Id);

					Log.srvlog.Info($"[Allowlist] PID={process.Id} MainWindowTitle={process.MainWindowTitle}, exe={processExePath}");
					if (string.IsNullOrEmpty(processExePath))
						continue;

					string processFileName = Path.GetFileName(processExePath);

					if (allowedFullPaths.Contains(processExePath) ||
						(!string.IsNullOrEmpty(processFileName) && allowedFileNames.Contains(processFileName)))
					{
						allowedPids.Add(process.Id);
						Log.srvlog.Info($"[Allowlist] Allowed PID={process.Id}, exe={processExePath}");
					}
				}
				catch (Exception e)
				{
					Log.srvlog.Error($"[Allowlist] Exception: {e.ToString()}");
				}
			}

			return allowedPids;
		}

		/// <summary>
		/// Applies the allowlist to one window, considering only visible windows (unlike the reset,
		/// which also covers minimized ones). Allowed windows get the default affinity, this
		/// process's own windows are decided by title, and all other windows are excluded unless
		/// they are Explorer noise. Writes happen only when the current affinity differs from the
		/// target.
		/// </summary>
		internal static void ApplyAllowlistToSingleWindow(IntPtr hWnd, HashSet<int> allowedPids)
		{
			try
			{
				if (!IsWindowVisible(hWnd))
					return;

				GetWindowThreadProcessId(hWnd, out int windowPid);
				if (windowPid == 0)
					return;

				int windowOwnerPid = windowPid;
				string windowExePath = GetProcessExePath(windowPid);
				string windowExeFileName = Path.GetFileName(windowExePath);

				// For an application-frame host window, the PID of the hosted content is used
				// instead, so the allowlist judges the real app rather than the frame host.
				if (IsApplicationFrameHostWindow(windowExeFileName) &&
					TryFindApplicationFrameContentPid(hWnd, out int contentPid))
				{
					windowOwnerPid = contentPid;
				}

				var isAllowed = allowedPids.Contains(windowOwnerPid);
				var currentPid = Process.GetCurrentProcess().Id;

				if (isAllowed)
				{
					// The allowed window must not retain an exclusion state.
					if (GetDisplayAffinity(hWnd) != WdaDefault)
					{
						long version = IssueDecisionVersion(hWnd);
						if (IsDecisionStale(hWnd, version))
						{
							Log.srvlog.Debug($"[Apply Allowlist] Window (Stale before write) hwnd={hWnd}, version={version} superseded, skip.");
							return;
						}
						bool result = SetDisplayAffinity(hWnd, WdaDefault, version);
						Log.srvlog.Info($"[Apply Allowlist] Window (Safe) hwnd={hWnd}, pid={windowPid}, isAllowed=True, targetAffinity=0x{WdaDefault:X}, result={result}");
					}
					else
					{
						Log.srvlog.Info($"[Apply Allowlist] Window (Safe) hwnd={hWnd}, pid={windowPid}, isAllowed=True, targetAffinity is the same");
					}
				}
				else if (windowPid == currentPid)
				{
					// The current application displays the HWND window through WPF, and the logic cannot detect Picker in the WPF-composited CaptureWindow.
					// Do not change the affinity application in Allow List.
					// Thus, distinguish based on Windows "title"
					Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w =>
						{
							// Reading a WPF window's handle is guarded, so a window that cannot
							// give one simply does not match.
							try { return new WindowInteropHelper(w).Handle == hWnd; }
							catch { return false; }
						});

						if (window != null)
						{
							string title = window.Title;
							bool isTitleAllowed = IsAllowTitle(title);
							// Self windows with an allowed title remain capturable; every other
							// WPF window of this process is excluded.
							var targetAffinity = isTitleAllowed ? WdaDefault : WdaExcludeFromCapture;

							if (GetDisplayAffinity(hWnd) != targetAffinity)
							{
								long version = IssueDecisionVersion(hWnd);
								if (IsDecisionStale(hWnd, version))
								{
									Log.srvlog.Debug($"[Apply Allowlist] Self Window (Stale before write) hwnd={hWnd}, version={version} superseded, skip.");
									return;
								}
								bool setResult = SetWindowDisplayAffinityDirect(hWnd, targetAffinity);
								Log.srvlog.Info($"[Apply Allowlist] Self Window (Safe) hwnd={hWnd}, title=\"{title}\", isTitleAllowed={isTitleAllowed}, targetAffinity=0x{targetAffinity:X}, result={setResult}");
							}
							else
							{
								Log.srvlog.Info($"[Apply Allowlist] Self Window (Safe) hwnd={hWnd}, title=\"{title}\", isTitleAllowed={isTitleAllowed}, targetAffinity is the same");
							}
						}
						else
						{
							Log.srvlog.Debug($"[Apply Allowlist] Ignored Self non-WPF Window (Safe) hwnd={hWnd}");
						}
					}));
				}
				else
				{
					// Windows judged to be Explorer noise keep their current affinity.
					if (IsExplorerNoiseWindow(hWnd, windowExeFileName))
					{
						Log.srvlog.Debug($"[Apply Allowlist] Ignored Explorer noise window hwnd={hWnd}, pid={windowPid}");
						return;
					}

					if (GetDisplayAffinity(hWnd) != WdaExcludeFromCapture)
					{
						long version = IssueDecisionVersion(hWnd);
						if (IsDecisionStale(hWnd, version))
						{
							Log.srvlog.Debug($"[Apply Allowlist] External Window (Stale before write) hwnd={hWnd}, version={version} superseded, skip.");
							return;
						}
						bool result = SetDisplayAffinity(hWnd, WdaExcludeFromCapture, version);
						Log.srvlog.Info($"[Apply Allowlist] External Window (Safe) hwnd={hWnd}, pid={windowPid}, isAllowed=False, applying WdaExcludeFromCapture, result={result}");
					}
					else
					{
						Log.srvlog.Info($"[Apply Allowlist] External Window (Safe) hwnd={hWnd}, pid={windowPid}, isAllowed=False, targetAffinity is the same");
					}
				}
			}
			catch (Exception ex)
			{
				Log.srvlog.Error($"[Apply Allowlist] ApplyAllowlistToSingleWindow error: {ex.Message}");
			}
		}

		/// <summary>
		/// Applies the allowlist display affinity to a UWP application frame window (ApplicationFrameWindow),
		/// unless the decision version has been superseded.
		/// </summary>
		/// <param name="frameHWnd">The HWND of the frame window.</param>
		/// <param name="isAllowed">Whether the frame's content belongs to an allowed application.</param>
		/// <param name="version">The decision version issued for the frame window.</param>
		internal static void ApplyAllowlistAffinityToApplicationFrameWindow(IntPtr frameHWnd, bool isAllowed, long version)
		{
			try
			{
				// Checks staleness twice: once before reading the current affinity, and again
				// right before writing, because a newer decision can be issued in between.
				if (IsDecisionStale(frameHWnd, version))
				{
					Log.srvlog.Debug($"[Apply Allowlist] ApplicationFrameWindow (Stale) hwnd={frameHWnd}, isAllowed={isAllowed}, version={version} superseded, skip.");
					return;
				}

				var targetAffinity = isAllowed
					? WdaDefault
					: WdaExcludeFromCapture;

				if (GetDisplayAffinity(frameHWnd) == targetAffinity)
				{
					Log.srvlog.Info($"[Apply Allowlist] ApplicationFrameWindow (Safe) hwnd={frameHWnd}, isAllowed={isAllowed}, targetAffinity is the same");
				}
				else
				{
					if (IsDecisionStale(frameHWnd, version))
					{
						Log.srvlog.Debug($"[Apply Allowlist] ApplicationFrameWindow (Stale before write) hwnd={frameHWnd}, version={version} superseded, skip.");
						return;
					}

					bool setResult = SetDisplayAffinity(frameHWnd, targetAffinity, version);
					Log.srvlog.Info($"[Apply Allowlist] ApplicationFrameWindow (Safe) hwnd={frameHWnd}, isAllowed={isAllowed}, targetAffinity=0x{targetAffinity:X}, version={version}, result={setResult}");
				}
			}
			catch (Exception ex)
			{
				Log.srvlog.Error($"[Apply Allowlist] ApplyAllowlistAffinityToApplicationFrameWindow error: {ex.Message}");
			}
		}

		#region For MonitorPreview and WindowAppPreview ViewModel
		/// <summary>
		/// Exposes the manager's capture item at open for the preview bindings. It is not refreshed
		/// if the manager's item changes later.
		/// </summary>
		public MirrorItem CaptureItem
		{
			get { return _captureItem; }
			set
			{
				SetField(ref _captureItem, value);
			}
		}
		private MirrorItem _captureItem;

		/// <summary>
		/// Setting either checked flag re-derives IsButtonEnabled, so this setter overrides any
		/// earlier same-monitor decision.
		/// </summary>
		public bool IsMonitorChecked
		{
			get => _isMonitorChecked; set
			{
				SetField(ref _isMonitorChecked, value);
				UpdateButtonState();
			}
		}
		private bool _isMonitorChecked;

		public bool IsWindowAppChecked
		{
			get => _isWindowAppChecked; set
			{
				SetField(ref _isWindowAppChecked, value);
				UpdateButtonState();
			}
		}
		private bool _isWindowAppChecked;

		/// <summary>
		/// Written by several paths (the constructor, UpdateButtonState, the same-monitor check and
		/// the window pick); the last write wins.
		/// </summary>
		public bool IsButtonEnabled { get => _isButtonEnabled; set { SetField(ref _isButtonEnabled, value); } }
		private bool _isButtonEnabled;
		#endregion

		#region For AllowlistRow

		public string AllowlistLabelText
		{
			get => _allowlistLabelText;
			set => SetField(ref _allowlistLabelText, value);
		}
		private string _allowlistLabelText;

		public bool IsAllowListEnabled
		{
			get => _isAllowListEnabled;
			set
			{
				// The write-back, button check and label refresh run on every assignment, even
				// when the value does not change.
				SetField(ref _isAllowListEnabled, value);
				_manager.AllowListEnable = value;
				UpdateButtonStateForSameMonitor();
				UpdateAllowListText();
			}
		}
		private bool _isAllowListEnabled;
		/// <summary>
		/// The allowlist toggle and row are both disabled while the manager preloads default apps.
		/// </summary>
		public bool IsAllowListToggleEnabled => !_isPreloadingDefaultApps;
		public bool IsAllowlistRowInteractable => !_isPreloadingDefaultApps;
		public bool IsPreloadingDefaultApps => _isPreloadingDefaultApps;
		private bool _isPreloadingDefaultApps;

		private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Matches by this class's property name, so it only reacts if the manager raises the
			// same name. It then refreshes the cached flag and notifies all three dependent
			// properties.
			if (e.PropertyName == nameof(IsPreloadingDefaultApps))
			{
				_isPreloadingDefaultApps = _manager.IsPreloadingDefaultApps;
				OnPropertyChanged(nameof(IsAllowlistRowInteractable));
				OnPropertyChanged(nameof(IsAllowListToggleEnabled));
				OnPropertyChanged(nameof(IsPreloadingDefaultApps));
			}
		}

		/// <summary>
		/// Without the flag, only the label is refreshed. With it, an empty list forces the toggle
		/// off, which is also written back to the manager; otherwise the toggle takes the manager's
		/// value.
		/// </summary>
		private void UpdateAllowlistStatus(bool updateEnableFlag = false)
		{
			var allowedCount = _manager.AllowlistedExePaths.Count;

			if (!updateEnableFlag)
			{
				UpdateAllowListText();
				return;
			}

			if (allowedCount == 0)
			{
				IsAllowListEnabled = false;
				return;
			}

			IsAllowListEnabled = _manager.AllowListEnable;
		}
		private void UpdateButtonState()
		{
			// The button is enabled whenever any monitor or window item is selected.
			if (IsMonitorChecked || IsWindowAppChecked)
			{
				IsButtonEnabled = true;
			}
			else
			{
				IsButtonEnabled = false;
			}
		}

		private void ToggleAllowListEnable_Click(object sender, RoutedEventArgs e)
		{
			// Marks the routed click as handled so it does not bubble to parent elements.
			e.Handled = true;

			// When the toggle is on and this is the first visit or no paths exist yet, the setting
			// window opens with defaults checked. The first-visit flag is cleared and saved first,
			// so this happens once across runs.
			if (IsAllowListEnabled && (_isFirstTimeEnterPicker || _manager.AllowlistedExePaths.Count == 0))
			{
				if (_isFirstTimeEnterPicker)
				{
					_isFirstTimeEnterPicker = false;
					Properties.Settings.Default.IsFirstTimeEnterPicker = false;
					Properties.Settings.Default.Save();
				}

				OpenAllowlistSettingWindow(forceDefaultChecked: true);
			}
		}

		private void ButtonAllowListRow_Click(object sender, RoutedEventArgs e)
		{
			OpenAllowlistSettingWindow();
		}

		private void OpenAllowlistSettingWindow(bool forceDefaultChecked = false)
		{
			// The window is stored on the manager and shown modally, so the lines after it run
			// only once it has closed.
			_manager.AllowlistSettingWindow = new AllowlistSettingWindow(forceDefaultChecked);
			var result = _manager.AllowlistSettingWindow.ShowDialog();
			// Re-syncs the toggle from the manager whatever the dialog returned.
			UpdateAllowlistStatus(true); // Start showing/updating label with count after returning from the setting window.
			if (result == true)
			{
				// A true result marks the picker as returned from settings, which can enable Cast
				// even for the monitor already being captured.
				this._isReturnedFromAllowlistSetting = true;
				UpdateButtonStateForSameMonitor();
			}
		}

		/// <summary>
		/// Fix UI issue of Allowlist.
		/// </summary>
		private void AllowlistedExePaths_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Called without the flag, so changes to the path list only refresh the label and
			// never change the toggle.
			UpdateAllowlistStatus();
		}
		#endregion
	}
}
