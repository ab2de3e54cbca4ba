/*
 * Runs the webcam window, which can show a live camera view or an image-share view over a captured
 * bitmap. It keeps its camera list in step with the system's video capture devices. WMI watchers
 * report device arrival and removal, and each event reloads the list on the UI thread. A reload
 * only rebuilds the list when the set of device IDs has changed. Choosing a camera in the combo
 * box hands that device to the shared ServiceManager and reinitialises capture. Closing the window
 * stops the watchers, tells the peer the display need not stay on, resets the main window's mode
 * and lock unless a restart is pending, and stops whichever service the visible view was using.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using LormeLix.Properties;
using LormeLix.View;
using Windows.Devices.Enumeration;
using WebRtc.NET;
using WebRtc.NET.Utils;
using System.Windows.Interop;
using WpfResources = LormeLix.Properties.Resources;


namespace LormeLix
{
    /// <summary>
    /// Base window that raises PropertyChanged so the XAML bindings to a window's own properties
    /// (here MicEnable, Rotation, ScaleX and ScaleY) pick up changes made in code.
    /// </summary>
    public class WindowNotifier : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Stores the value and raises PropertyChanged only when the new value differs under the
        /// default equality comparer, so bindings are not notified when a value is set to itself.
        /// </summary>
        protected void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            field = value;
            OnPropertyChanged(propertyName);
        }
    }
    public partial class WebcamWindow : WindowNotifier
    {
        SocketClientService _client;
        MainWindow _main;
        ServiceManager _manager;
        DeviceInfo _selectCamera;
        System.Management.ManagementEventWatcher _insertWatcher;
        System.Management.ManagementEventWatcher _removeWatcher;
        /// <summary>
        /// Device set seen by the last completed LoadCameraList run. It stays null until the first
        /// run finishes, and each run compares against it to decide whether to rebuild.
        /// </summary>
        DeviceInformationCollection _previousVideoDevices;

        public bool IsClosed { get; private set; } = false;
        public bool IsRestart { get; set; } = false;
        public bool IsSupportScreenshot { get; set; } = true;
        public MediaShareService? Service { get; set; }
        public ObservableCollection<DeviceInfo> CameraList { get; set; } = new();

        bool _micEnable;
        public bool MicEnable
        {
            get => _micEnable;
            set => SetField(ref _micEnable, value);
        }

        int _rotation;
        public int Rotation
        {
            get => _rotation;
            set => SetField(ref _rotation, value);
        }

        int _scaleX;
        public int ScaleX
        {
            get => _scaleX;
            set => SetField(ref _scaleX, value);
        }

        int _scaleY;
        public int ScaleY
        {
            get => _scaleY;
            set => SetField(ref _scaleY, value);
        }

        /// <summary>
        /// The main window and its ServiceManager are read before LoadCameraList runs, because the
        /// list load uses the manager's selected camera. LoadCameraList is async void and not
        /// awaited, so the watchers can start before the list is filled.
        /// </summary>
        public WebcamWindow(SocketClientService client)
        {
            InitializeComponent();
            DataContext = this;

            _client = client;
            _main = Application.Current.MainWindow as MainWindow;
            _manager = _main.DataContext as ServiceManager;
            LoadCameraList(true);
            _manager.SelectMic.Index = 0;
            StartDeviceWatcher();
        }
        /// <summary>
        /// Replaces the live webcam grid with an image-share view of the given bitmap, backed by a
        /// new MediaShareService in image mode. The back button stops that service, asks the
        /// manager to return to the camera, and restores the grid and the camera title.
        /// </summary>
        public void StartCapture(BitmapSource source)
        {
            Service = new MediaShareService(_client, ServiceMode.Image);
            View.ImageShareControl control = new View.ImageShareControl()
            {
                DataContext = Service
            };
            Service.IsSupportScreenshot = IsSupportScreenshot;
            control.ButtonBack.Visibility = Visibility.Visible;
            control.ButtonFolder.Visibility = Visibility.Hidden;
            control.ButtonBack.Click += (o, e) =>
            {
                Service.Stop();
                _manager.BackToCamera();
                BorderCapture.Visibility = Visibility.Collapsed;
                GridWebcam.Visibility = Visibility.Visible;
                Title = WpfResources.Window_Camera_Title;
            };
            BorderCapture.Child = control;
            Title = WpfResources.Window_Picture_Title;
            // The service is started on the bitmap before its media-share JSON is sent, and only
            // then is the view swapped in.
            Service.Start(source);
            Service.SendMediaShareJson();
            GridWebcam.Visibility = Visibility.Collapsed;
            BorderCapture.Visibility = Visibility.Visible;
        }
        protected override void OnStateChanged(EventArgs e)
        {
            // The base state-change handling runs while the window has a standard border, and the
            // borderless style is put back once it returns.
            WindowStyle = WindowStyle.SingleBorderWindow;

            base.OnStateChanged(e);

            WindowStyle = WindowStyle.None;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Asks, through the execution-state flags, that the system and the display stay awake.
            // ES_CONTINUOUS keeps the request in force until another call replaces it.
            // Window_Closed replaces it with ES_CONTINUOUS alone unless a restart is pending.
            Util.SetThreadExecutionState(Util.EXECUTION_STATE.ES_SYSTEM_REQUIRED | Util.EXECUTION_STATE.ES_DISPLAY_REQUIRED | Util.EXECUTION_STATE.ES_CONTINUOUS);
        }
        private async void Window_Closed(object sender, EventArgs e)
        {
            Log.srvlog.Debug("WebcamWindow is closed");

            // Watchers are stopped first, so no device event can reload the camera list into a
            // window that is closing.
            this.StopDeviceWatcher();

            string json = new JsonFactory().GetKeepDisplayJson(false);
            _client.Send(json, SocketClientService.InfoType.Command);

            IsClosed = true;
            CameraList.Clear();
            if (_main != null)
            {
                _main.ButtonCamera.IsChecked = false;
                _main.ShowWindowOnTop();
                // The mode is captured before it may be reset to None, because the WebRTC shutdown
                // below needs the mode that was running.
                var oldMode = _manager.CurrentMode;
                // On a restart, the service lock, the current mode and the awake request are left
                // as they are for the next window.
                if (!IsRestart)
                {
                    _main.IsServiceLocked = false;
                    _manager.CurrentMode = ServiceMode.None;
                    Util.SetThreadExecutionState(Util.EXECUTION_STATE.ES_CONTINUOUS);
                }
                // Which service gets stopped depends on the visible view. The webcam grid uses
                // either the TCP media manager or WebRTC, as chosen by Config. The capture view
                // uses the image-share Service.
                if (GridWebcam.Visibility == Visibility.Visible)
                {
                    if (Config.TcpMirrorUpEnabled)
                    {
                        _manager.StopTcpMediaManager();
                    }
                    else
                    {
                        await _manager.StopWebRTCServiceAsync(oldMode);
                    }
                }
                else if (BorderCapture.Visibility == Visibility.Visible)
                {
                    Service.Stop();
                }
            }
        }
        private void ButtonMic_Click(object sender, RoutedEventArgs e)
        {
            _manager.SetAudioEnable();
        }
        private async void ComboBoxCamera_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectCamera = ComboBoxCamera.SelectedItem as DeviceInfo;
            // Taken once: _selectCamera can be replaced by a later selection, or set to null
            // when the list is rebuilt, while this handler awaits.
            var camera = _selectCamera;

            if (camera != null)
            {
                // 新增：先檢查設備是否真的存在
                var devicesInfo = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
                // Existence is checked by device name, ignoring case, rather than by ID.
                bool isDeviceExist = devicesInfo.Any(device => device.Name.Equals(camera.Name, StringComparison.OrdinalIgnoreCase));

                if (isDeviceExist)
                {
                    // Selecting the camera that is already in use does nothing. This is also what
                    // stops the revert below from triggering a reinit.
                    if (camera.ID != _manager.SelectCamera.ID)
                    {
                        // Reinit runs off the UI thread on the camera taken above.
                        await Task.Run(async () => {
                            // The manager's camera is switched before the reinit, and it stays
                            // switched even when ReInitOpenCv reports the device unavailable. In
                            // that case the video device and capturer are left unchanged.
                            _manager.SelectCamera = camera;
                            bool available = await _manager.ReInitOpenCv();
                            Log.srvlog.Info($"[ComboBoxCamera_SelectionChanged] Available {available}");
                            if (available)
                            {
                                _manager.SetVideoDevice(camera.Name);
                                Log.srvlog.Info("[ComboBoxCamera_SelectionChanged] " + camera.Name);

                                _manager.SetVideoCapturer();
                            }
                        });
                    }
                }
                else
                {
                    // 設備不存在（拔線），則恢復到當前使用的設備，並顯示彈窗
                    ComboBoxCamera.SelectedItem = CameraList.Where(x => x.ID == _manager.SelectCamera.ID).FirstOrDefault();

                    Dialog dialog = new Dialog(
                            WpfResources.Dialog_Device_Check,
                            WpfResources.Dialog_Camera_NotExist,
                            WpfResources.Dialog_Device_OK
                        );
                    DialogManager.Register(dialog, DialogManager.Type.Others);
                    dialog.ShowDialog();
                }
            }
        }
        /// <summary>
        /// Rebuilds CameraList from the current video capture devices, with Index being each
        /// device's 0-based position in enumeration order. It then picks the selection in this
        /// order: the manager's current camera if it is still present, else the first device on a
        /// first load. Otherwise it shows a dialog and closes the window if the user confirms.
        /// </summary>
        public async void LoadCameraList(bool isFirstTimeLoad = false)
        {
            // 讀取初始設備列表
            var devicesInfo = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            // Until a load has finished there is no snapshot to compare with, so this load counts
            // as the first.
            isFirstTimeLoad |= _previousVideoDevices == null;

            // 檢查設備是否有更動
            bool noChanges = !isFirstTimeLoad &&
                            devicesInfo.Count == _previousVideoDevices.Count &&
                            devicesInfo.All(device => _previousVideoDevices.Any(prevDevice => prevDevice.Id == device.Id));

            if (noChanges)
            {
                // 如果設備列表沒有變化，直接返回
                return;
            }

            CameraList.Clear();
            int index = 0;
            foreach (var device in devicesInfo)
            {
                Log.srvlog.Debug($"[LoadCameraList] Name: {device.Name} Id: {device.Id}");
                CameraList.Add(new DeviceInfo
                {
                    Name = device.Name,
                    ID = device.Id,
                    Index = index,
                });
                index++;
            }

            if (devicesInfo.Count != 0)
            {
                // 每次進來都會先偵測一次目前是用哪個webcam
                Log.srvlog.Debug($"[LoadCameraList] _manager.selectCamera: {_manager.SelectCamera.Name} Id: {_manager.SelectCamera.ID}");

                // Matching is by ID, so a camera that comes back with a different ID is not
                // treated as the current one.
                var foundDevices = CameraList.Where(x => x.ID == _manager.SelectCamera.ID);
                if (foundDevices.Any())
                {
                    ComboBoxCamera.SelectedItem = foundDevices.FirstOrDefault();
                }
                else 
                {
                    // On a first load with the saved camera absent, the first enumerated device is
                    // selected. The resulting SelectionChanged then makes it the manager's camera.
                    if (isFirstTimeLoad)
                    {
                        // 假設使用者的預設camera非此設備且不存在則選此Camera
                        var defaultCamera = devicesInfo.FirstOrDefault(); // First Camera in list      

                        if (defaultCamera != null)
                        {
                            ComboBoxCamera.SelectedItem = CameraList.Where(x => x.ID == defaultCamera.Id).FirstOrDefault();
                        }
                    }
                    else
                    {
                        // On a later reload where the camera in use has disappeared, the user is
                        // told, and the window closes when the dialog returns true.
                        Dialog dialog = new Dialog(
                            WpfResources.Dialog_Device_Check,
                            WpfResources.Dialog_Camera_NotExist,
                            WpfResources.Dialog_Device_OK
                        );
                        DialogManager.Register(dialog, DialogManager.Type.Others);
                        dialog.ShowDialog();
                        if (dialog.DialogResult == true)
                        {
                            this.Close();
                        }
                    }
                }
            }
            else // == 0 表示沒有可用camera了
            {
                // No video capture devices remain, so the same dialog is shown and the window can
                // close.
                Dialog dialog = new Dialog(
                        WpfResources.Dialog_Device_Check,
                        WpfResources.Dialog_Camera_NotExist,
                        WpfResources.Dialog_Device_OK
                    );
                DialogManager.Register(dialog, DialogManager.Type.Others);
                dialog.ShowDialog();
                if (dialog.DialogResult == true)
                {
                    this.Close();
                }
            }

            // The snapshot is only stored after a rebuild. The no-change return leaves the
            // previous snapshot in place, which comes to the same device set.
            _previousVideoDevices = devicesInfo;
        }
        void StartDeviceWatcher()
        {
            // Win32_DeviceChangeEvent type 2 is device arrival and type 3 is removal. These fire
            // for every device class, not only cameras, and LoadCameraList's no-change check
            // absorbs the ones that leave the camera set unchanged.
            var insertQuery = new System.Management.WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType =2");
            _insertWatcher = new System.Management.ManagementEventWatcher(insertQuery);
            _insertWatcher.EventArrived += new System.Management.EventArrivedEventHandler(DeviceInserted);
            _insertWatcher.Start();

            var removeQuery = new System.Management.WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType =3");
            _removeWatcher = new System.Management.ManagementEventWatcher(removeQuery);
            _removeWatcher.EventArrived += new System.Management.EventArrivedEventHandler(DeviceRemoved);
            _removeWatcher.Start();
        }

        void DeviceInserted(object sender, System.Management.EventArrivedEventArgs e)
        {
            //偵測到有裝置插入系統時要執行的動作
            Application.Current.Dispatcher.Invoke(() =>
            {
                Log.srvlog.Info("[DeviceInserted Camera]");
                LoadCameraList();
            });
        }

        void DeviceRemoved(object sender, System.Management.EventArrivedEventArgs e)
        {
            //偵測到有裝置從系統中移除時要執行的動作
            Application.Current.Dispatcher.Invoke(() =>
            {
                Log.srvlog.Info("[DeviceRemoved Camera]");
                LoadCameraList();
            });
        }

        /// <summary>
        /// Each watcher is stopped, disposed and cleared, so a repeated call finds null fields and
        /// does nothing.
        /// </summary>
        void StopDeviceWatcher()
        {
            if (_insertWatcher != null)
            {
                _insertWatcher.Stop();
                _insertWatcher.Dispose();
                _insertWatcher = null;
            }

            if (_removeWatcher != null)
            {
                _removeWatcher.Stop();
                _removeWatcher.Dispose();
                _removeWatcher = null;
            }
        }
    }
}
