/*
 * Prepares the media sources and starts a WebRTC session for the service manager. SetCameraEnabled
 * lists the video capture devices, resolves the chosen camera to an index, and probes it by
 * initializing and then stopping an OpenCvCapturer. SetSenderSettings lets the user pick a window
 * or screen and starts capturing it. StartWebRtcMain builds a new WebRTCService, wires its events,
 * and starts it over the existing socket client. Its mirror handler reports the capture resolution
 * over the socket and starts system-audio capture, pushing fixed-size audio frames into the
 * session.
 */
using LitJson;
using OpenCvSharp;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WebRtc.NET.Utils;
using WebSocketSharp;
using NAudio.Wave;
using Point = System.Drawing.Point;
using Zeroconf;
using System.Diagnostics.Eventing.Reader;
using Windows.Devices.Enumeration;
using Windows.Storage;
using Windows.Security.Cryptography;
using Makaretu.Dns;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Resources;
using Windows.Graphics.Capture;
using LormeLix.Service.ScreenCapture;
using OpenCvCapturer = LormeLix.Service.OpenCvCapturer;

namespace LormeLix
{
    public partial class ServiceManager : Notifier
    {
        public enum State
        {
            FirstOn,
            NextOn
        }

        /// <summary>
        /// Returns (camera usable, probe failed): (false, false) when there are too few cameras for
        /// Config.CameraDefaultIndex, (false, true) when the capturer fails to initialize, and
        /// (true, false) on success.
        /// </summary>
        private async Task<(bool,bool)> SetCameraEnabled()
        {
            DeviceInformationCollection videoCaptureDevice = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            int i = 0;
            List<DeviceInfo> cameraDevices = new List<DeviceInfo>();

            foreach (DeviceInformation device in videoCaptureDevice)
            {
                Log.srvlog.Debug($"[SetCameraEnabled] Name: {device.Name} Id: {device.Id}");
                cameraDevices.Add(new DeviceInfo() { Name = device.Name, ID = device.Id, Index = i });
                i++;
            }

            int selectIndex = 0;
            List<DeviceInformation> devices = videoCaptureDevice.ToList<DeviceInformation>();

            DeviceInformation selectCameraInfo;
            // The stored selection is matched by device ID; when no device matches, index 0 is
            // used.
            selectCameraInfo = devices.FirstOrDefault(x => x.Id == SelectCamera.ID);
            if(selectCameraInfo != null)
            {
                selectIndex = devices.IndexOf(selectCameraInfo);
                Log.srvlog.Debug($"[SetCameraEnabled] select {i} {selectCameraInfo.Name}");
            }
            else
            {
                Log.srvlog.Debug($"[SetCameraEnabled] can not find the select camera");
            }
            SelectCamera.Index = selectIndex;

            // For example, with CameraDefaultIndex 1, at least two cameras are required, even when
            // the selected camera was found.
            if (cameraDevices.Count == 0 || cameraDevices.Count < Config.CameraDefaultIndex + 1)
            {
                CameraEnabled = false;
                return (false, false);
            }
            else
            {
                // The capturer is opened only to check that the camera works and is stopped right
                // away; it stays in _openCvCapturer.
                _openCvCapturer = new OpenCvCapturer(_castFps,SelectCamera.Index);
                if (!await _openCvCapturer.InitializeAsync())
                {
                    CameraEnabled = false;
                    return (false, true);
                }
                _openCvCapturer.Stop();

                CameraEnabled = true;
                // The device name is the selected camera's, or else the one at the default index,
                // which the count check above keeps in range.
                if(selectCameraInfo != null)
                  _videoDevice = selectCameraInfo.Name;
                else
                  _videoDevice = cameraDevices[Config.CameraDefaultIndex].Name;
                return (true, false);
            }
        }

        /// <summary>
        /// Returns false when the user cancels the picker, and in that case the mirror button is
        /// unchecked.
        /// </summary>
        private async Task<bool> SetSenderSettings(IntPtr hwnd)
        {
            var picker = new Windows.Graphics.Capture.GraphicsCapturePicker();
            CaptureHelper.SetWindow(picker, hwnd);
            Windows.Graphics.Capture.GraphicsCaptureItem item = await picker.PickSingleItemAsync();

            bool chosen=false;
            if (item != null)
            {
                chosen = true;

                // Each window whose title equals the picked item's display name is restored if
                // minimized and brought to the front; when several match, CaptureItem.Handle ends
                // up with the last one.
                var windows = WindowEnumerator.FindAll(null);
                foreach(WindowInfo w in windows)
                {
                    if (string.IsNullOrWhiteSpace(w.Title)) continue;
                    if (w.Title.ToString() == item.DisplayName.ToString())
                    {
                        if (Util.IsIconic(w.Hwnd))
                            Util.ShowWindowAsync(w.Hwnd, 1);
                        Util.SetForegroundWindow(w.Hwnd);

                        CaptureItem.Handle = w.Hwnd;
                    }
                }

                // Capture of the picked item starts at the cast frame rate whether or not any
                // window matched.
                _captureApplication.StartCaptureFromItem(item, _castFps);
            }
            else
            {
                (Application.Current.MainWindow as MainWindow).ButtonMirror.IsChecked = false;
            }

            return chosen;
        }

        private async Task StartWebRtcMain(string sdpHost)
        {
            _renderTokenSource = new CancellationTokenSource();


            _webRTCService = new WebRTCService();
            _webRTCService.RtcMode = CurrentMode;
            _webRTCService.VideoDevice = _videoDevice;


            _webRTCService.OnStartReceiveHost += delegate (WebRTCService context, JsonData msgJson)
            {
                Log.srvlog.Info("OnStartReceiveHost ");

                // Events from a service that has since been replaced are ignored by comparing it
                // with the current one.
                if (_webRTCService != context)
                {
                    Log.srvlog.Error("Error: webRTCService context not match.");
                    return;
                }

                // Receiving from the host turns local audio capture off.
                Config.enableAudio = false;

                return;
            };
            unsafe
            {
                _webRTCService.OnRenderRemote += OnRenderRemote;
                _webRTCService.OnRenderARGBRemote += OnRenderARGBRemote;
            }
            _webRTCService.OnStartClientMirror += delegate (WebRTCService context, JsonData msgJson)
            {
                var lastTime = DateTime.Now;
                if(_webRTCService != context)
                {
                    Log.srvlog.Error("Error: webRTCService context not match.");
                    return;
                }
               
                // In Direct3D mode the host is told the resolution: the target window's size when
                // a specific window is captured, or else the output size, rotated except for the
                // "windows" build model.
                if (Config.captureMode == Config.CaptureMode.Direct3D)
                {
                    _d3d11Service.ResetOutput(false);

                    (int w, int h) size;

                    if (_buildModel == "windows")
                    {
                        size = _d3d11Service.GetSize();
                    }
                    else
                    {
                        size = _d3d11Service.GetRotatedSize();
                    }
                    if (IsSpecifiedWindow)
                    {
                        var info = new JsonFactory().GetClientResolutionJson(CaptureItem.TargetWidth, CaptureItem.TargetHeight);
                        _client.Send(info, SocketClientService.InfoType.Command);
                    }
                    else
                    {
                        var info = new JsonFactory().GetClientResolutionJson(size.w, size.h);
                        _client.Send(info, SocketClientService.InfoType.Command);
                    }
                }

                Config.enableAudio = true;
                // Audio capture starts on a separate task that is not awaited, so the time logged
                // below covers only the preparation on this thread.
                _ = Task.Factory.StartNew(() =>
                {
                    _audioManager = new AudioManager(AudioManager.Mode.Wasapi);
                    _audioManager.DataAvailable += (object s, WaveInEventArgs a)=> {
                        // Bytes left over from the previous callback are put in front, so frames
                        // stay contiguous across callbacks.
                        var buffer = _audioManager.PreviousData.Length == 0 ? a.Buffer : _audioManager.PreviousData.Concat(a.Buffer).ToArray();
                        unsafe
                        {
                            // fixed pins the buffer so that PushAudio can read from a raw pointer.
                            fixed (byte* audioData = buffer)
                            {
                                var allBytes = _audioManager.PreviousData.Length + a.BytesRecorded;
                                // Pushes whole frames of FrameSamples × SampleSize bytes. For
                                // example, with 1,000-byte frames and 2,500 bytes in all, two
                                // frames are pushed and the last 500 bytes are kept for the next
                                // callback.
                                for (int index = 0; index < allBytes;)
                                {
                                    if (index + Config.FrameSamples * Config.SampleSize > allBytes)
                                    {
                                        _audioManager.PreviousData = new byte[allBytes - index];
                                        Array.Copy(buffer, index, _audioManager.PreviousData, 0, allBytes - index);
                                        return;
                                    }
                                    _webRTCService.GetSession().WebRtc.PushAudio(audioData + index, Config.BitsPerSample, Config.SampleRate, (ulong)Config.Channels, (ulong)Config.FrameSamples);
                                    index += Config.FrameSamples * Config.SampleSize;
                                }

                                // When the data ended exactly on a frame boundary, nothing is
                                // carried over.
                                if (_audioManager.PreviousData.Length != 0)
                                    _audioManager.PreviousData = new byte[] { };
                            }
                        }
                    };
                    _audioManager.StartRecording();
                });
                Log.srvlog.Debug($"Mirror Up Prepare Time: {(DateTime.Now - lastTime).TotalMilliseconds}ms");
            };
            _webRTCService.OnStartCamera += OnStartCamera;
            _webRTCService.OnCreateOfferFinish += delegate (WebRTCService context, JsonData msgJson)
            {
                // In camera mode, SetVideoCapturer(false) is called once the offer has been
                // created.
                if (CurrentMode == ServiceMode.Camera)
                    SetVideoCapturer(false);
            };
            _webRTCService.OnConnected += WebRtcConnectedCallback;
            _webRTCService.OnClosed += WebRtcClosedCallback;
            _webRTCService.OnDisposed += WebRtcDisposedCallback;
            // Signalling uses the existing socket client and the host's width and height.
            _webRTCService.Start(_client, sdpHost, _hostWidth, _hostHeight);

            // The method has no other await, so it finishes synchronously.
            await Task.CompletedTask;
        }
    }
}
