/*
 * Builds and runs the capture-source picker for the service. It lists the titled, capturable
 * top-level windows and every monitor, plus an extend-screen entry, in a new picker. It can start
 * casting a preferred monitor or the extended display straight away; otherwise it shows the picker
 * and waits for a selection or a close. Selections start capture through _captureApplication,
 * update CaptureItem and set the client canvas. Display changes rebuild the monitor list, WinEvent
 * callbacks drop hidden or minimized windows, and a separate global hook watches window creation
 * for the allowlist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using LormeLix.Service.ScreenCapture;
using Windows.Graphics.Capture;
using LormeLix.View;
using WebRtc.NET.Utils;
using Microsoft.Win32;
using System.Windows.Forms;
using LormeLix.Properties;
using System.Security.RightsManagement;
using System.Buffers;
using System.Windows.Media;

namespace LormeLix
{
    public partial class ServiceManager : Notifier
    {
        /// <summary>
        /// Standard WinEvent codes. The minimize-start and hide events are handled in
        /// WinEventProcCallback to prune the window list. The create and show pair bounds the
        /// allowlist hook.
        /// </summary>
        private const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
        private const uint EVENT_OBJECT_HIDE = 0x8003;
        /// <summary>
        /// Passed to SetWinEventHook as the minimum and maximum of a range, so the allowlist hook
        /// also receives every event code that lies between these two values.
        /// </summary>
        private const uint EventObjectCreate = 0x8000;
        private const uint EventObjectShow = 0x8002;

        /// <summary>
        /// Starts and stops the actual capture. It must be set before a picker selection arrives or
        /// StopCapturePickerItem runs.
        /// </summary>
        private BasicSampleApplication _captureApplication;
        /// <summary>
        /// Replaced by a new instance on each StartCreatePickerAsync call. UpdateMonitorList and
        /// RemovePickerWindow read it without a null check, so that call must have run first.
        /// </summary>
        private Picker _picker;
        /// <summary>
        /// Deep copy of CaptureItem, taken in StopCapturePickerItem before the live item's type is
        /// cleared.
        /// </summary>
        private MirrorItem _captureItemBackup;
        private IntPtr _allowlistWinEventHook;
        /// <summary>
        /// Kept in a field so the garbage collector cannot reclaim the delegate while the native
        /// hook still calls through it.
        /// </summary>
        private Util.WinEventDelegate _allowlistWinEventDelegate;
        /// <summary>
        /// Guards _allowlistedExePathsSnapshot. Readers copy the list under this lock and then work
        /// on the copy.
        /// </summary>
        private readonly object _allowlistSnapshotLock = new object();
        private List<string> _allowlistedExePathsSnapshot = new List<string>();

        /// <summary>
        /// Returns true once capture has started, either through the preferred-monitor shortcut or
        /// through a picker selection. Returns false when the picker closes without a successful
        /// selection. On the shortcut path the method returns before the picker is ever shown, and
        /// the selection handlers are never attached.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> StartCreatePickerAsync()
        {
            _picker = new Picker();
            var sourceWindows = LormeLix.Service.ScreenCapture.WindowEnumerator.FindAll();
            // Completed with true by the two selection handlers and with false by the Closed
            // handler. The method's awaited result is this task.
            var pickerResult = new TaskCompletionSource<bool>();
            foreach (var window in sourceWindows)
            {
                // Windows with an empty or whitespace title are never offered.
                if (string.IsNullOrWhiteSpace(window.Title))
                {
                    continue;
                }

                if (!WindowEnumerationHelper.IsWindowValidForCapture(window.Hwnd))
                {
                    continue;
                }
                string exePath = Util.GetMainModuleFileName(window.Hwnd);
                System.Drawing.Bitmap iconBitmap = null;

                // If icon extraction fails, the error is logged and the window is still listed,
                // with a null icon.
                if (!string.IsNullOrEmpty(exePath))
                {
                    try
                    {
                        using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                        if (icon != null)
                        {
                            iconBitmap = icon.ToBitmap();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Error($"ExtractAssociatedIcon Error in MainModuleFileName: {exePath}, error: {ex}");
                    }
                }
                // Stays 0x0 when GetWindowRect fails, and that size is passed to the thumbnail
                // capture.
                int width = 0, height = 0;
                if (Util.GetWindowRect(window.Hwnd, out Util.Rect rect))
                {
                    width = rect.Right - rect.Left;
                    height = rect.Bottom - rect.Top;
                }
                // The process id is only used in the debug log line below.
                Util.GetWindowThreadProcessId(window.Hwnd, out uint pid);
                int processId = (int)pid;

                Log.srvlog.Debug($"[StartCreatePickerAsync] Capturing window: Title=\"{window.Title}\" ClassName=\"{window.ClassName}\" Handle={window.Hwnd} PID={processId} Size={width}x{height} Module=\"{exePath}\"");

                // The icon bitmap is handed to the thumbnail capture before it is disposed further
                // down.
                BitmapImage thumbnailBitmapImage = ThumbnailImageCapture.CaptureWindow(window.Hwnd, width, height, iconBitmap);

                var item = new MirrorItem
                {
                    Name = window.Title,
                    Handle = window.Hwnd,
                    ThumbnailBitmapImage = thumbnailBitmapImage,
                    IconImage = iconBitmap != null ? ThumbnailImageCapture.ConvertToBitmapImage(iconBitmap) : null,
                    ItemType = MirrorItem.Type.Window,
                    Area = window.Bounds
                };
                // Both images above are copies, so the icon bitmap's GDI handle is released here.
                iconBitmap?.Dispose();

                // Windows whose handle is InstaShare2Handle or ClientCanvasHandle are left out of
                // the list.
                if (item.Handle != this.InstaShare2Handle && item.Handle != this.ClientCanvasHandle)
                {
                    _picker.WindowAppList.Add(item);
                }
            }

            // monitorIndex counts monitors in enumeration order. PreferredMonitorIndex is compared
            // against this position, not against the number in the device name.
            var monitors = new List<MonitorInfo>(MonitorEnumerationHelper.GetMonitors());
            int monitorIndex = 0;

            MirrorItem lastSelectedItem = null;

            // A stored index beyond the current monitor count turns the preference off. For
            // example, index 2 with two monitors gives 2 + 1 > 2, so the preference is dropped and
            // the primary screen is selected instead. The value -2 is exempt because it denotes
            // the extend-screen entry.
            if (SelectPreferredMonitor && PreferredMonitorIndex != -2 && (PreferredMonitorIndex + 1) > monitors.Count)
            {
                SelectPreferredMonitor = false;
                _picker.SelectPreferredMonitor = false;
            }

            foreach (var m in monitors)
            {
                BitmapImage thumbnailBitmapImage = ThumbnailImageCapture.CaptureScreen(m.Hmon, m.ScreenSize, m.MonitorArea);
                // Every digit in the device name is kept, in order. A name such as \\.\DISPLAY2
                // yields "2", which is appended to the localized screen label.
                var monitorNumber = new string(m.DeviceName.Where(char.IsDigit).ToArray());
                var monitorType = m.IsPrimary ? MirrorItem.Type.PrimaryScreen : MirrorItem.Type.Screen;
                bool isSelectedMonitor = false;
                bool isPreferredMonitor = false;

                // Only a fresh open (FirstOn) applies the preferred-or-primary rule. NextOn reselects
                // the monitor currently being cast by its handle, and any other state selects
                // nothing.
                if (this.PickerState == State.FirstOn)
                {
                    if (SelectPreferredMonitor)
                    {
                        // Only this path sets isPreferredMonitor. It later fills lastSelectedItem,
                        // which triggers the immediate cast below.
                        isPreferredMonitor = (PreferredMonitorIndex != -2 && monitorIndex == PreferredMonitorIndex);
                        isSelectedMonitor = isPreferredMonitor;
                    }
                    else
                    {
                        isSelectedMonitor = monitorType == MirrorItem.Type.PrimaryScreen;
                    }
                }
                else if (PickerState == State.NextOn && (this.CaptureItem.Handle == m.Hmon))
                {
                    isSelectedMonitor = true;
                }

                var monitorItem = new MirrorItem
                {
                    Name = Resources.Window_Mirror_Screen + monitorNumber,
                    Handle = m.Hmon,
                    ThumbnailBitmapImage = thumbnailBitmapImage,
                    ItemType = monitorType,
                    IsSelected = isSelectedMonitor,
                    Area = m.MonitorArea
                };
                _picker.MonitorList.Add(monitorItem);

                // Runs after the item has been added. Because the list holds the same reference,
                // the listed entry is renamed and retyped to the extend screen, after its
                // selection was decided by index.
                if (ExtendedDesktop && monitorItem.Handle == ExtendScreenHandle)
                {
                    monitorItem.Name = Resources.Window_Mirror_ExtendScreen;
                    monitorItem.ItemType = MirrorItem.Type.IndirectDisplay;
                }

                if (isSelectedMonitor)
                {
                    _picker.SelectItem = monitorItem;
                }
                if (isPreferredMonitor)
                {
                    lastSelectedItem = monitorItem;
                }
                monitorIndex++;
            }

            // Without an extended desktop there is no real monitor for it. A placeholder entry
            // with handle -1 is added instead. Its image is loaded from the Icons folder under the
            // current directory, and OnLoad reads the pixels during EndInit.
            if (!this.ExtendedDesktop)
            {
                BitmapImage extendScreenBitmapImage = new BitmapImage();
                Uri extendScreenImageUri = new Uri(Environment.CurrentDirectory + @"\Icons\extend_normal.png", UriKind.RelativeOrAbsolute);
                extendScreenBitmapImage.BeginInit();
                extendScreenBitmapImage.UriSource = extendScreenImageUri;
                extendScreenBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                extendScreenBitmapImage.EndInit();

                // Index -2 is the only preference that points at this placeholder. When it
                // applies, it also replaces any SelectItem chosen in the monitor loop.
                bool isPreferredMonitor = SelectPreferredMonitor && PreferredMonitorIndex == -2;

                MirrorItem extendScreenItem = new MirrorItem
                {
                    Name = Resources.Window_Mirror_ExtendScreen,
                    Handle = (IntPtr)(-1),
                    ThumbnailBitmapImage = extendScreenBitmapImage,
                    ItemType = MirrorItem.Type.IndirectDisplay,
                    IsSelected = isPreferredMonitor
                };
                _picker.MonitorList.Add(extendScreenItem);

                if (isPreferredMonitor)
                {
                    _picker.SelectItem = extendScreenItem;
                    lastSelectedItem = extendScreenItem;
                }
            }

            // Runs only when a preferred item was found, which means the picker is in the FirstOn
            // state with SelectPreferredMonitor set. Every failure here falls through to showing
            // the picker.
            try
            {
                if (lastSelectedItem != null)
                {
                    // The placeholder was chosen, so the virtual display must be created first.
                    // Capture starts only after Windows reports the display change, with a
                    // five-second limit.
                    if (lastSelectedItem.Name == Resources.Window_Mirror_ExtendScreen && !this.ExtendedDesktop)
                    {
                        if (Util.IsIddInstalled())
                        {
                            new Toast(Resources.Toast_ExtendDisplay_Waiting).Show();

                            // The flag is set before waiting. Each failure path below calls
                            // ResetExtendedDesktop.
                            this.ExtendedDesktop = true;
                            Util.ExtendDisplays();

                            var iddReadyTcs = new TaskCompletionSource<bool>();
                            EventHandler getExtendedDisplayHandler = null;

                            // Looks up the virtual display by device name. On success it moves the
                            // placeholder onto the real monitor handle and area, records
                            // ExtendScreenHandle, starts capture and completes the task with true.
                            // Any lookup or capture failure completes it with false.
                            getExtendedDisplayHandler = (sender, e) =>
                            {
                                Log.srvlog.Info("[StartCreatePickerAsync] Preferred extend screen DisplaySettingsChanged completed.");

                                var iddInfo = MonitorEnumerationHelper.GetTargetDevice("InstaShare2Idd Device");
                                if (iddInfo.Hmon != IntPtr.Zero)
                                {
                                    lastSelectedItem.Handle = iddInfo.Hmon;
                                    lastSelectedItem.Area = iddInfo.MonitorArea;
                                    this.ExtendScreenHandle = iddInfo.Hmon;

                                    try
                                    {
                                        var itemPreviousSelect = CaptureHelper.CreateItemForMonitor(lastSelectedItem.Handle);
                                        if (itemPreviousSelect != null)
                                        {
                                            this.CaptureItem = lastSelectedItem;
                                            _captureApplication.StartCaptureFromItem(itemPreviousSelect, _castFps);
                                            this.SetClientCanvas();
                                            iddReadyTcs.SetResult(true);
                                        }
                                        else
                                        {
                                            iddReadyTcs.SetResult(false);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.srvlog.Error($"[StartCreatePickerAsync] CreateItemForMonitor Error in preferred extend screen cast: {ex}");
                                        iddReadyTcs.SetResult(false);
                                    }
                                }
                                else
                                {
                                    Log.srvlog.Error("[StartCreatePickerAsync] Can not find InstaShare2Idd Device");
                                    iddReadyTcs.SetResult(false);
                                }

                                // The handler unsubscribes itself on every path, so it handles at
                                // most one display change.
                                SystemEvents.DisplaySettingsChanged -= getExtendedDisplayHandler;
                            };

                            SystemEvents.DisplaySettingsChanged += getExtendedDisplayHandler;

                            // Wait for DisplaySettingsChanged or timeout
                            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5));
                            // Races the handler against a five-second delay. On timeout the
                            // handler is removed here, because it may never have run.
                            var completedTask = await Task.WhenAny(iddReadyTcs.Task, timeoutTask);
                            if (completedTask == timeoutTask)
                            {
                                Log.srvlog.Error("[StartCreatePickerAsync] Timed out waiting for InstaShare2Idd Device ready.");
                                SystemEvents.DisplaySettingsChanged -= getExtendedDisplayHandler;
                                ResetExtendedDesktop();
                            }
                            else if (await iddReadyTcs.Task)
                            {
                                return true;
                            }
                            else
                            {
                                Log.srvlog.Error("[StartCreatePickerAsync] getExtendedDisplayHandler failed.");
                                ResetExtendedDesktop();
                            }
                        }
                        else
                        {
                            // The virtual display driver is not installed. The state is reset and
                            // a modal notice is shown, after which the normal picker still opens.
                            ResetExtendedDesktop();
                            DialogManager.Register(new LormeLix.View.Dialog(Resources.Dialog_Idd_Title, Resources.Dialog_Idd_Description, "OK", false), DialogManager.Type.Others);
                            DialogManager.Dialog.ShowDialog();
                        }
                    }
                    else
                    {
                        // A physical preferred monitor is captured directly. A null capture item
                        // leaves the method to continue to the picker.
                        GraphicsCaptureItem itemPreviousSelect = CaptureHelper.CreateItemForMonitor(lastSelectedItem.Handle);
                        if (itemPreviousSelect != null)
                        {
                            this.CaptureItem = lastSelectedItem;
                            _captureApplication.StartCaptureFromItem(itemPreviousSelect, _castFps);
                            this.SetClientCanvas();
                            Log.srvlog.Info($"[StartCreatePickerAsync] Preferred monitor cast, monitorIndex : {monitorIndex}");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the preferred-cast attempt are only logged, and the method goes
                // on to show the picker.
                Log.srvlog.Error($"CreateItemForMonitor Error in preferred monitor cast, Name: {lastSelectedItem.Name} Handle: {lastSelectedItem.Handle} msg: {ex}");
            }

            // A minimized window is restored first (show command 1), then brought to the
            // foreground before capture starts. A null capture item does nothing, so the picker
            // stays open.
            _picker.WindowAppSelected += (item) =>
            {
                try
                {
                    var itemWindow = CaptureHelper.CreateItemForWindow(item.Handle);
                    if (itemWindow != null)
                    {
                        if (Util.IsIconic(item.Handle))
                        {
                            Util.ShowWindowAsync(item.Handle, 1);
                        }
                        Util.SetForegroundWindow(item.Handle);
                        this.CaptureItem = item;
                        _captureApplication.StartCaptureFromItem(itemWindow, _castFps);
                        pickerResult.SetResult(true);
                        this.SetClientCanvas();
                    }
                }
                catch (Exception ex)
                {
                    Log.srvlog.Error($"[WindowAppSelected] CreateItemForWindow Error Name: {item.Name} Handle: {item.Handle} msg: {ex.ToString()}");
                }
            };

            // Entries with a zero handle are ignored. A successful capture also disables the toast
            // registry, which StopCapturePickerItem restores. A failed extend-screen capture while
            // the extended desktop is active resets it.
            _picker.MonitorSelected += (item) =>
            {
                if (item.Handle != IntPtr.Zero)
                {
                    try
                    {
                        var itemMonitor = CaptureHelper.CreateItemForMonitor(item.Handle);
                        if (itemMonitor != null)
                        {
                            this.CaptureItem = item;
                            _captureApplication.StartCaptureFromItem(itemMonitor, _castFps);
                            DisableToastRegistry();
                            pickerResult.SetResult(true);
                            this.SetClientCanvas();
                        }
                        else if (item.ItemType == MirrorItem.Type.IndirectDisplay && this.ExtendedDesktop)
                        {
                            Log.srvlog.Error($"[MonitorSelected] CreateItemForMonitor returned null for extend screen, Name: {item.Name} Handle: {item.Handle}");
                            ResetExtendedDesktop();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Error($"[MonitorSelected] CreateItemForMonitor Error Name: {item.Name} Handle: {item.Handle} msg: {ex.ToString()}");
                        if (item.ItemType == MirrorItem.Type.IndirectDisplay && this.ExtendedDesktop)
                        {
                            ResetExtendedDesktop();
                        }
                    }
                }
            };

            // TrySetResult is used because a successful selection may already have completed the
            // task with true. In that case closing leaves the result unchanged.
            _picker.Closed += (sender, args) =>
            {
                pickerResult.TrySetResult(false);
            };

            // ShowDialog is modal, so the selection handlers run while this call is still pending.
            _picker.ShowDialog();
            _picker.Activate();

            return await pickerResult.Task;
        }

        /// <summary>
        /// Stops capture, restores the toast registry and clears the cast state. The backup copy is
        /// taken before the type is set to None, so it keeps the original item type.
        /// </summary>
        public void StopCapturePickerItem()
        {
            _captureApplication.StopCapture();
            Log.srvlog.Debug("Restore toast registry in StopCapturePickerItem");
            RestoreToastRegistry();
            IsSpecifiedWindow = false;
            _captureItemBackup = MirrorItem.DeepCopy(this.CaptureItem);
            this.CaptureItem.ItemType = MirrorItem.Type.None;
            _lastCaptureItemType = MirrorItem.Type.None;
            ResetExtendedDesktop();
        }

        /// <summary>
        /// Rebuilds the picker's monitor list from the current displays. It carries selection flags
        /// over by item name and rebinds CaptureItem to its monitor's new handle and area. If the
        /// cast monitor is gone, it closes the picker and stops the service. Its signature fits an
        /// EventHandler subscription.
        /// </summary>
        public void UpdateMonitorList(object sender, EventArgs e)
        {
            Log.srvlog.Info($"[UpdateMonitorList] getCurrentMonitors");
            var currentMonitors = new List<MonitorInfo>(MonitorEnumerationHelper.GetMonitors());
            // Starts true for any named monitor capture item and is cleared only when a monitor with
            // the same display name is found again. Matching is by name because handles can change
            // after a display change. A cast window is no monitor, so it never starts true.
            bool captureItemIsClose = this.CaptureItem.Name != null && this.CaptureItem.ItemType != MirrorItem.Type.Window;

            Log.srvlog.Info($"[UpdateMonitorList] Clear MonitorList");
            while (_picker.MonitorList.Count > 0)
            {
                _picker.MonitorList.RemoveAt(0);
            }

            foreach (var m in currentMonitors)
            {
                BitmapImage thumbnailBitmapImage = ThumbnailImageCapture.CaptureScreen(m.Hmon, m.ScreenSize, m.MonitorArea);
                var monitorNumber = new string(m.DeviceName.Where(char.IsDigit).ToArray());
                var monitorType = m.IsPrimary ? MirrorItem.Type.PrimaryScreen : MirrorItem.Type.Screen;

                // The virtual display is looked up once per listed monitor and matched by device
                // name.
                var iddInfo = MonitorEnumerationHelper.GetTargetDevice("InstaShare2Idd Device");
                Log.srvlog.Info($"[UpdateMonitorList] ExtendedDesktop: {ExtendedDesktop} iddInfo.DeviceName: {iddInfo.DeviceName} m.DeviceName: {m.DeviceName}");
                if (ExtendedDesktop && iddInfo.DeviceName == m.DeviceName)
                {
                    Log.srvlog.Info($"[UpdateMonitorList] Try to get iddInfo and add it to the MonitorList");

                    var extendPCMonitor = new MirrorItem
                    {
                        Name = Resources.Window_Mirror_ExtendScreen,
                        Handle = m.Hmon,
                        ThumbnailBitmapImage = thumbnailBitmapImage,
                        ItemType = MirrorItem.Type.IndirectDisplay,
                        IsSelected = _picker.SelectItem?.Name == Resources.Window_Mirror_ExtendScreen ? _picker.SelectItem.IsSelected : false,
                        Area = m.MonitorArea
                    };

                    ExtendScreenHandle = m.Hmon;
                    // Matching by name rebinds the cast item even when the monitor's handle has
                    // changed, and marks it as still present.
                    if (Resources.Window_Mirror_ExtendScreen == this.CaptureItem.Name)
                    {
                        this.CaptureItem.Handle = m.Hmon;
                        this.CaptureItem.Area = m.MonitorArea;
                        _picker.CaptureItem = this.CaptureItem;
                        captureItemIsClose = false;
                    }

                    Log.srvlog.Info($"[UpdateMonitorList] add currentMonitorList Name: {extendPCMonitor.Name} Handle: {extendPCMonitor.Handle} IsSelected: {extendPCMonitor.IsSelected} Left: {extendPCMonitor.Area.Left} Top: {extendPCMonitor.Area.Top}");
                    _picker.MonitorList.Add(extendPCMonitor);
                }
                else
                {
                    Log.srvlog.Info($"[UpdateMonitorList] Try to add the physical screen to the MonitorList");
                    var physicalMonitor = new MirrorItem
                    {
                        Name = Resources.Window_Mirror_Screen + monitorNumber,
                        Handle = m.Hmon,
                        ThumbnailBitmapImage = thumbnailBitmapImage,
                        ItemType = monitorType,
                        IsSelected = _picker.SelectItem?.Name == Resources.Window_Mirror_Screen + monitorNumber ? _picker.SelectItem.IsSelected : false,
                        Area = m.MonitorArea
                    };

                    // Screens are matched by label, so a screen keeps its cast only while the
                    // digits in its device name stay the same.
                    if (Resources.Window_Mirror_Screen + monitorNumber == this.CaptureItem.Name)
                    {
                        this.CaptureItem.Handle = m.Hmon;
                        this.CaptureItem.Area = m.MonitorArea;
                        _picker.CaptureItem = this.CaptureItem;
                        captureItemIsClose = false;
                    }

                    // Only a selected primary-screen entry replaces SelectItem during the rebuild.
                    if (monitorType == MirrorItem.Type.PrimaryScreen && physicalMonitor.IsSelected)
                    {
                        _picker.SelectItem = physicalMonitor;
                    }

                    Log.srvlog.Info($"[UpdateMonitorList] add currentMonitorList Name: {physicalMonitor.Name} Handle: {physicalMonitor.Handle} IsSelected: {physicalMonitor.IsSelected} Left: {physicalMonitor.Area.Left} Top: {physicalMonitor.Area.Top}");
                    _picker.MonitorList.Add(physicalMonitor);
                }
            }

            // Same handle -1 placeholder as in StartCreatePickerAsync, shown whenever no extended
            // desktop exists.
            if (!ExtendedDesktop)
            {
                Log.srvlog.Info($"[UpdateMonitorList] ExtendedDesktop is false, try to add a fake extended  screen to the MonitorList");
                BitmapImage extendScreenBitmapImage = new BitmapImage();
                Uri extendScreenImageUri = new Uri(Environment.CurrentDirectory + @"\Icons\extend_normal.png", UriKind.RelativeOrAbsolute);
                extendScreenBitmapImage.BeginInit();
                extendScreenBitmapImage.UriSource = extendScreenImageUri;
                extendScreenBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                extendScreenBitmapImage.EndInit();

                var extendScreenItem = new MirrorItem
                {
                    Name = Resources.Window_Mirror_ExtendScreen,
                    Handle = (IntPtr)(-1),
                    ThumbnailBitmapImage = extendScreenBitmapImage,
                    ItemType = MirrorItem.Type.IndirectDisplay,
                    IsSelected = _picker.SelectItem?.Name == Resources.Window_Mirror_ExtendScreen ? _picker.SelectItem.IsSelected : false
                };
                _picker.MonitorList.Add(extendScreenItem);
                Log.srvlog.Info($"[UpdateMonitorList] add currentMonitorList extend screen Name: {extendScreenItem.Name} Handle: {extendScreenItem.Handle} IsSelected: {extendScreenItem.IsSelected} Left: {extendScreenItem.Area.Left} Top: {extendScreenItem.Area.Top}");
            }

            // Example: "Screen 2" is being cast and that monitor is unplugged. No entry matches
            // its name, the flag stays true, and the service stops. The None type set by
            // StopCapturePickerItem prevents this when nothing is being cast.
            if (captureItemIsClose && this.CaptureItem.ItemType != MirrorItem.Type.None)
            {
                Log.srvlog.Info($"[UpdateMonitorList] captureItemIsClose: {this.CaptureItem.Name}");
                _picker?.Close();
                StopService();
            }
        }

        /// <summary>
        /// Ignores events for windows that are not in the picker list. On hide, the entry is
        /// removed when the process id is 0, when the process no longer exists, or when the window
        /// is not its process's main window. Any other exception keeps the entry. Minimize-start
        /// always removes it.
        /// </summary>
        public void WinEventProcCallback(IntPtr hWinEventHook, uint eventType,
            IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            if (_picker?.WindowAppList == null)
                return;

            bool isOwned = _picker.WindowAppList.Any(app => app.Handle == hwnd);
            if (!isOwned)
                return;

            if (eventType == EVENT_OBJECT_HIDE)
            {
                Util.GetWindowThreadProcessId(hwnd, out uint processId);
                bool shouldRemove = false;
                if (processId == 0)
                {
                    shouldRemove = true;
                    Log.srvlog.Info($"[WinEventProcCallback] shouldRemove window due to processId is 0.");
                }
                else
                {
                    try
                    {
                        using (var p = System.Diagnostics.Process.GetProcessById((int)processId))
                        {
                            // A hidden window that is still its process's main window stays
                            // listed.
                            if (p.MainWindowHandle != hwnd)
                            {
                                shouldRemove = true;
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        shouldRemove = true;
                        Log.srvlog.Info($"[WinEventProcCallback] shouldRemove window due to process not exist.");
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Error($"[WinEventProcCallback] Exception checking process {processId} for hwnd {hwnd}: {ex.Message}");
                    }
                }

                if (shouldRemove)
                {
                    RemovePickerWindow(hwnd);
                }
            }
            else if (eventType == EVENT_SYSTEM_MINIMIZESTART)
            {
                RemovePickerWindow(hwnd);
            }
        }

        /// <summary>
        /// Removes the first entry with this handle. If that window is the one being cast, the
        /// picker is closed and the service stopped.
        /// </summary>
        private void RemovePickerWindow(IntPtr hwnd)
        {
            var windowToRemove = _picker.WindowAppList.FirstOrDefault(app => app.Handle == hwnd);
            if (windowToRemove != null)
            {
                _picker.WindowAppList.Remove(windowToRemove);
                Log.srvlog.Info($"RemovePickerWindow call remove WindowAppList due to window is hide or minimized.");

                if (CaptureItem.Handle == hwnd)
                {
                    _picker?.Close();
                    StopService();
                    Log.srvlog.Info($"RemovePickerWindow call StopService due to mirror-up window is closed.");
                }
            }
        }

        /// <summary>
        /// Does nothing if a hook already exists. Process and thread 0 with flags 0 install an
        /// out-of-context hook that receives events from all processes and threads.
        /// </summary>
        internal void StartAllowlistWindowCreateMonitor()
        {
            if (_allowlistWinEventHook != IntPtr.Zero)
                return;

            // Assigned before the hook is installed, so the field keeps the delegate alive for the
            // hook's whole lifetime.
            _allowlistWinEventDelegate = AllowlistWinEventProc;

            _allowlistWinEventHook = Util.SetWinEventHook(
                EventObjectCreate,
                EventObjectShow,
                IntPtr.Zero,
                _allowlistWinEventDelegate,
                0,
                0,
                0);
            Log.srvlog.Info($"[Allowlist] StartAllowlistWindowCreateMonitor");

            if (AllowListEnable)
            {
                List<string> snapshot;
                // The paths are copied under the lock so the affinity pass iterates its own list,
                // unaffected by later changes to the snapshot.
                lock (_allowlistSnapshotLock)
                    snapshot = new List<string>(_allowlistedExePathsSnapshot);

                // This call is not awaited, so this method returns without waiting for the
                // affinity pass to finish.
                Picker.ApplyAllowlistDisplayAffinityAsync(snapshot);
            }
        }

        /// <summary>
        /// Zeroing the handle lets StartAllowlistWindowCreateMonitor install a new hook later. When
        /// no hook exists, this method does nothing.
        /// </summary>
        internal void StopAllowlistWindowCreateMonitor()
        {
            if (_allowlistWinEventHook != IntPtr.Zero)
            {
                Util.UnhookWinEvent(_allowlistWinEventHook);
                _allowlistWinEventHook = IntPtr.Zero;
                Log.srvlog.Info($"[Allowlist] StopAllowlistWindowCreateMonitor");
            }
        }
    }
}
