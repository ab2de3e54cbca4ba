/*
 * Holds persisted settings, a temporary switch-off of Windows toast notifications, and camera plus
 * microphone start-up for a WebRTC session. Each settable setting property writes its new value to
 * Settings.Default and saves immediately. DisableToastRegistry records the prior ToastEnabled
 * value in a static field under a lock, and RestoreToastRegistry writes that value back; both then
 * broadcast a setting change. OnStartCamera builds the OpenCV capturer and, on the UI thread,
 * starts the camera and a microphone AudioManager. OnAudioDataAvailable slices the incoming audio
 * into fixed-size frames for the session and carries any partial frame over to the next call.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;
using NAudio.Wave;
using WebRtc.NET;
using WebRtc.NET.Utils;
using LitJson;
using Microsoft.Win32;
using SharpDX;
using SharpDX.DXGI;
using SharpDX.Multimedia;
using UWP_DEVICE = Windows.Devices.Enumeration;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using Windows.Graphics.Capture;
using LormeLix.Properties;
using LormeLix.View;
using System.Drawing.Drawing2D;
using System.Windows.Threading;
using Windows.UI.WebUI;
using System.Windows.Forms;
using System.Threading;
using System.Net.Http;
using System.Windows.Media;
using Point = System.Drawing.Point;
using OpenCvSharp;
using Makaretu.Dns;
using static LormeLix.SocketClientService;
using static LormeLix.WebRTCService;
using Windows.Networking.Connectivity;
using static LormeLix.ServiceManager;
using Windows.Storage;
using System.Diagnostics.Eventing.Reader;
using OpenCvCapturer = LormeLix.Service.OpenCvCapturer;

namespace LormeLix
{
#pragma warning disable CA1416

	public partial class ServiceManager : Notifier
    {
        private bool _allowListEnable;
        private bool _isSupportEncryption;
        private bool _isSupportShareMedia;
        private bool _isPreloadingDefaultApps;
        private bool _selectPreferredMonitor;
        private int _preferredMonitorIndex;

        private const string PushNotificationsRegPath = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";
        private const string PushNotificationsRegKey = "ToastEnabled";
        private const uint WmSettingChange = 0x001A;

        /// <summary>
        /// The ToastEnabled value seen before this class set it to 0. Null means there is nothing
        /// to restore, so RestoreToastRegistry does nothing; it is static, so it is shared by every
        /// instance.
        /// </summary>
        private static int? s_prevToastEnabled;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        public ObservableCollection<AllowlistEntry> AllowlistedExePaths { get; } = new ObservableCollection<AllowlistEntry>();

        public AllowlistSettingWindow AllowlistSettingWindow { get; set; }

        private static readonly object s_toastRegistryLock = new object();

        /// <summary>
        /// 0xffff is the Win32 HWND_BROADCAST handle, so the message goes to all top-level windows.
        /// </summary>
        private static readonly IntPtr s_hwndBroadcast = new IntPtr(0xffff);

        public bool AllowListEnable
        {
            get
            {
                return _allowListEnable;
            }
            set
            {
                if (_allowListEnable == value)
                {
                    return;
                }

                // Persisting happens before the capture check below, so the setting is saved even
                // when no display affinity change is made.
                SetField(ref _allowListEnable, value);
                Settings.Default.AllowListEnable = value;
                Settings.Default.Save();

                // Affinity is only changed while a capture target exists and that target is not a
                // single window.
                if (CaptureItem.Handle == IntPtr.Zero || CaptureItem.IsWindow)
                    return;

                var allowedExePaths = AllowlistedExePaths.Select(ae => ae.ExecutablePath).ToList();

                // Enabling with an empty allowlist changes nothing, but disabling calls the reset
                // even when the list is empty.
                if (value)
                {
                    if (allowedExePaths.Count > 0)
                    {
                        Picker.ApplyAllowlistDisplayAffinityAsync(allowedExePaths);
                    }
                }
                else
                {
                    Picker.ResetAllowlistDisplayAffinityAsync(allowedExePaths);
                }
            }
        }
        public bool IsSupportEncryption
        {
            get { return _isSupportEncryption; }
            private set { SetField(ref _isSupportEncryption, value); }
        }

        public bool IsSupportShareMedia
        {
            get { return _isSupportShareMedia; }
            private set { SetField(ref _isSupportShareMedia, value); }
        }

        public bool IsPreloadingDefaultApps
        {
            get { return _isPreloadingDefaultApps; }
            private set { SetField(ref _isPreloadingDefaultApps, value); }
        }

        public bool SelectPreferredMonitor
        {
            get { return _selectPreferredMonitor; }
            set
            {
                if (value == _selectPreferredMonitor)
                    return;
                SetField(ref _selectPreferredMonitor, value);
                Settings.Default.SelectPreferredMonitor = value;
                Settings.Default.Save();
                // Turning the option off also sets the index to 0 through its setter, so the reset
                // index is saved as well.
                if (!value)
                {
                    PreferredMonitorIndex = 0;
                }
            }
        }

        public int PreferredMonitorIndex
        {
            get { return _preferredMonitorIndex; }
            set
            {
                if (value == _preferredMonitorIndex)
                    return;
                SetField(ref _preferredMonitorIndex, value);
                Settings.Default.PreferredMonitorIndex = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// [Toast Policy] Disable system notifications (Toast) via Registry during mirroring.
        /// Thread-safe, idempotent operation with ToastDisabledByApp for crash recovery.
        /// </summary>
        public void DisableToastRegistry()
        {
            bool shouldNotify = false;
            try
            {
                lock (s_toastRegistryLock)
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(PushNotificationsRegPath, true)
                        ?? Registry.CurrentUser.CreateSubKey(PushNotificationsRegPath))
                    {
                        // If the value is missing or is not a DWORD int, it is treated as 1
                        // (enabled), so the code continues and writes 0.
                        var currentValue = key.GetValue(PushNotificationsRegKey);

                        // Defensive type checking to avoid race condition
                        var current = currentValue is int intVal ? intVal : 1;

                        const int targetValue = 0;

                        // When the value is already 0, nothing is recorded in s_prevToastEnabled,
                        // so a later RestoreToastRegistry leaves the registry as it is.
                        if (current == targetValue)
                        {
                            Log.srvlog.Info($"[DisableToastRegistry] Flag value is correct, skip setting.");
                            return;
                        }

                        // The previous value is saved before the write, so RestoreToastRegistry
                        // can return to exactly this state, such as 1.
                        s_prevToastEnabled = current;
                        key.SetValue(PushNotificationsRegKey, targetValue, RegistryValueKind.DWord);

                        Log.srvlog.Info($"[DisableToastRegistry] Set Registry ToastEnabled to: {targetValue}");

                        // [Toast Policy] Persist state for crash recovery
                        Settings.Default.ToastDisabledByApp = true;
                        Settings.Default.Save();

                        // The broadcast is sent after the lock is released, so other callers do
                        // not wait through its timeout of up to 5 seconds.
                        shouldNotify = true;
                    }
                }

                if (shouldNotify)
                {
                    RefreshSystemSettings();
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[DisableToastRegistry] Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// [Toast Policy] Restore system notifications (Toast) via Registry after mirroring ends.
        /// Thread-safe, idempotent operation that clears ToastDisabledByApp.
        /// </summary>
        public void RestoreToastRegistry()
        {
            int? prevValue;
            // The saved value is read and cleared in one locked step, so only one caller restores
            // it and repeated calls are no-ops.
            lock (s_toastRegistryLock)
            {
                if (!s_prevToastEnabled.HasValue)
                {
                    return;
                }
                prevValue = s_prevToastEnabled;
                s_prevToastEnabled = null;
            }

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(PushNotificationsRegPath, true))
                {
                    // Unlike the disable path, a missing key is not created here. The saved value
                    // has already been cleared, and ToastDisabledByApp stays true.
                    if (key == null)
                    {
                        Log.srvlog.Warn($"[RestoreToastRegistry] Registry key not found, skip restore.");
                        return;
                    }

                    key.SetValue(PushNotificationsRegKey, prevValue.Value, RegistryValueKind.DWord);
                    Log.srvlog.Info($"[RestoreToastRegistry] Set Registry ToastEnabled: {prevValue.Value}");

                    Settings.Default.ToastDisabledByApp = false;
                    Settings.Default.Save();
                }

                RefreshSystemSettings();
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[RestoreToastRegistry] Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// [Toast Policy] Notify system of policy change via P/Invoke.
        /// Broadcasts the setting change for "Registry::User".
        /// </summary>
        private void RefreshSystemSettings()
        {
            // 0x0002 is SMTO_ABORTIFHUNG, so hung windows are skipped, and 5000 is the per-window
            // timeout in milliseconds. The result is ignored.
            SendMessageTimeout(
                s_hwndBroadcast,
                WmSettingChange,
                IntPtr.Zero,
                "Registry::User",
                0x0002,
                5000,
                out _);
        }

        private async void OnStartCamera(WebRTCService context, JsonData msgJson)
        {
            // Uses the cast frame rate and the index of the currently selected camera.
            _openCvCapturer = new OpenCvCapturer(_castFps, SelectCamera.Index);
            bool available = await _openCvCapturer.InitializeAsync();
            // The frame callback is attached even when InitializeAsync reports the camera
            // unavailable; `available` only changes which view is shown below.
            _openCvCapturer.ArgbCallback += OpenCvArgbCallback;

            // The view is updated and audio started on the UI thread, because the code after the
            // await may not be running there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                StartOpenCvCamera();
                if (_webcamWindow?.CameraCanNotRead != null)
                {
                    // Exactly one is visible: the "can not read" notice when the camera failed,
                    // and the image when it works.
                    _webcamWindow.CameraCanNotRead.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
                    _webcamWindow.WebcamImage.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
                }

                Config.enableAudio = true;
                // Microphone capture uses the selected mic index, and every buffer it delivers
                // goes to OnAudioDataAvailable.
                _audioManager = new AudioManager(AudioManager.Mode.Mic, SelectMic.Index);
                _audioManager.DataAvailable += OnAudioDataAvailable;
                _audioManager.StartRecording();
            });
        }

        private unsafe void OnAudioDataAvailable(object sender, WaveInEventArgs e)
        {
            // Leftover bytes from the previous callback go first, so a frame split across two
            // callbacks is rebuilt in order.
            byte[] buffer = _audioManager.PreviousData.Length == 0
                ? e.Buffer
                : _audioManager.PreviousData.Concat(e.Buffer).ToArray();

            fixed (byte* data = buffer)
            {
                // Counts only valid bytes, BytesRecorded, not the full length of e.Buffer. For
                // example, with 100 leftover bytes and 1900 recorded, total is 2000.
                int total = _audioManager.PreviousData.Length + e.BytesRecorded;
                int offset = 0;
                while (offset < total)
                {
                    // A partial last frame is kept for the next callback. If a frame is 960 bytes
                    // and total is 2000, frames are pushed at offsets 0 and 960, and the 80 bytes
                    // from 1920 are stored.
                    if (offset + Config.FrameSamples * Config.SampleSize > total)
                    {
                        _audioManager.PreviousData = new byte[total - offset];
                        Array.Copy(buffer, offset, _audioManager.PreviousData, 0, total - offset);
                        return;
                    }

                    // The pointer moves in byte steps of FrameSamples × SampleSize, while the
                    // count passed is FrameSamples samples per push.
                    _webRTCService.GetSession().WebRtc.PushAudio(data + offset, Config.BitsPerSample, Config.SampleRate, (ulong)Config.Channels, (ulong)Config.FrameSamples);
                    offset += Config.FrameSamples * Config.SampleSize;
                }

                // Reached only when the data divides exactly into frames, so the used leftover is
                // cleared and is not sent twice.
                if (_audioManager.PreviousData.Length != 0)
                {
                    _audioManager.PreviousData = new byte[0];
                }
            }
        }

        /// <summary>
        /// True only if some video-capture device with exactly this name reports a back-panel
        /// enclosure. An unknown name or a device with no enclosure information gives false.
        /// </summary>
        private static async Task<bool> IsBackCameraAsync(string deviceName)
        {
            var devices = await UWP_DEVICE.DeviceInformation.FindAllAsync(UWP_DEVICE.DeviceClass.VideoCapture);
            return devices.FirstOrDefault(d => d.Name == deviceName
                && d.EnclosureLocation != null
                && d.EnclosureLocation.Panel == UWP_DEVICE.Panel.Back) != null;
        }

        /// <summary>
        /// Mirrors IsBackCameraAsync but checks for the front panel; a device that reports neither
        /// panel is false for both.
        /// </summary>
        private static async Task<bool> IsFrontCameraAsync(string deviceName)
        {
            var devices = await UWP_DEVICE.DeviceInformation.FindAllAsync(UWP_DEVICE.DeviceClass.VideoCapture);
            return devices.FirstOrDefault(d => d.Name == deviceName
                && d.EnclosureLocation != null
                && d.EnclosureLocation.Panel == UWP_DEVICE.Panel.Front) != null;
        }
    }
}
