/*
 * Captures audio as PCM either by loopback of the system output (Wasapi) or from a numbered input
 * device (Mic), and re-raises the capture's DataAvailable and RecordingStopped events as its own.
 * In Wasapi mode the constructor changes system state: it either makes a matching named render
 * endpoint the default, or mutes the current default. Dispose undoes whichever of those changes
 * was made. Callers construct, subscribe, call StartRecording and StopRecording, and dispose last.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public class AudioManager: IDisposable
    {
        /// <summary>
        /// The one capture source for either mode; StartRecording, StopRecording and Dispose all
        /// act on it.
        /// </summary>
        private IWaveIn _waveIn;
        private Mode _mode;
        /// <summary>
        /// Reset to an empty array at every StartRecording; nothing else here reads or writes it.
        /// </summary>
        public byte[] PreviousData { get; set; } = new byte[] { };
        /// <summary>
        /// The default multimedia render endpoint taken before any switch, so Dispose can restore
        /// it as default or restore its mute state.
        /// </summary>
        private MMDevice _defaultDevice;
        /// <summary>
        /// The mute state saved just before muting; it is set only when no named endpoint matched.
        /// </summary>
        private bool _defaultDeviceMute;
        /// <summary>
        /// Non-null only when the default endpoint was switched, and Dispose relies on that to
        /// choose which change to undo.
        /// </summary>
        private CoreAudioApi.PolicyConfigClient _policyConfigClient;

        public enum Mode
        {
            Wasapi,
            Mic
        }
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public AudioManager(Mode mode, int index = 0)
        {
            _mode = mode;
            switch (mode)
            {
                case Mode.Wasapi:
                    {
                        var enumerator = new MMDeviceEnumerator();
                        _defaultDevice = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                        var endpoints = enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active);
                        MMDevice speakers = null;
                        MMDevice driver = null;
                        MMDevice audioDevice = null;
                        foreach (var device in endpoints)
                        {
                            // A null friendly name becomes empty so the Equals calls below cannot
                            // throw; names match case-insensitively and only the first device per
                            // name is kept.
                            string friendlyName = device.DeviceFriendlyName ?? string.Empty;
                            if (speakers == null && friendlyName.Equals("InstaShare 2 Speakers", StringComparison.OrdinalIgnoreCase))
                            {
                                speakers = device;
                                Log.srvlog.Info("[AudioManager] find InstaShare 2 Speakers");
                            }
                            if (driver == null && friendlyName.Equals("InstaShare 2 - Driver only", StringComparison.OrdinalIgnoreCase))
                            {
                                driver = device;
                                Log.srvlog.Info("[AudioManager] find InstaShare 2 - Driver only");
                            }
                            if (audioDevice == null && friendlyName.Equals("InstaShare2Vad", StringComparison.OrdinalIgnoreCase))
                            {
                                audioDevice = device;
                                Log.srvlog.Info("[AudioManager] find InstaShare2Vad");
                            }
                        }

                        // Priority is speakers, then driver-only, then the third name; with only
                        // the last two present, the driver-only endpoint wins.
                        var target = speakers ?? driver ?? audioDevice;
                        if (target != null)
                        {
                            _policyConfigClient = new CoreAudioApi.PolicyConfigClient();
                            _policyConfigClient.SetDefaultEndpoint(target.ID, CoreAudioApi.ERole.eMultimedia);
                            Log.srvlog.Info("[AudioManager] Set default render device to: " + target.DeviceFriendlyName);
                        }
                        else
                        {
                            _defaultDeviceMute = _defaultDevice.AudioEndpointVolume.Mute;
                            _defaultDevice.AudioEndpointVolume.Mute = true;
                            Log.srvlog.Info("[AudioManager] Do not have driver");
                        }

                        // Loopback records the current default render endpoint, which may have
                        // just been switched above; the format comes from Config.
                        _waveIn = new WasapiLoopbackCapture
                        {
                            WaveFormat = new WaveFormat(Config.SampleRate, Config.BitsPerSample, Config.Channels)
                        };
                        Log.srvlog.Debug("Wasapi Device Name: " + WasapiLoopbackCapture.GetDefaultLoopbackCaptureDevice().DeviceFriendlyName);
                        Log.srvlog.Debug($"Wasapi Format: {_waveIn.WaveFormat.Encoding}");
                        Log.srvlog.Debug($"Wasapi SampleRate: {_waveIn.WaveFormat.SampleRate}");
                        Log.srvlog.Debug($"Wasapi BitsPerSample: {_waveIn.WaveFormat.BitsPerSample}");
                        Log.srvlog.Debug($"Wasapi Channels: {_waveIn.WaveFormat.Channels}");
                        // The forwarding lambdas read this class's events when they fire, so
                        // handlers added after construction still receive data.
                        _waveIn.DataAvailable += (s, a) => DataAvailable?.Invoke(s, a);
                        _waveIn.RecordingStopped += (s, a) => RecordingStopped?.Invoke(s, a);
                    }
                    break;
                case Mode.Mic:
                    {
                        // index is the WaveIn device number; its capabilities are read only for
                        // the log line.
                        var capability = WaveIn.GetCapabilities(index);
                        Log.srvlog.Info($"[ReInitWaveIn] try to  Mode.Mic index {index}, ProductName: {capability.ProductName}");
                        _waveIn = new WaveIn
                        {
                            DeviceNumber = index,
                            WaveFormat = new WaveFormat(Config.SampleRate, Config.Channels),
                        };
                        _waveIn.DataAvailable += (s, a) => DataAvailable?.Invoke(s, a);
                        _waveIn.RecordingStopped += (s, a) => RecordingStopped?.Invoke(s, a);
                    }
                    break;
            }
        }

        /// <summary>
        /// Being async void, this returns to the caller at the await while StartRecording runs on
        /// the thread pool; failures are only logged.
        /// </summary>
        public async void StartRecording()
        {
            try
            {
                Log.srvlog.Debug("audioManager StartRecording");
                PreviousData = new byte[] { };
                await Task.Run(() => _waveIn.StartRecording());
            }
            catch (Exception ex)
            {
                Log.srvlog.Error(ex.Message);
            }
        }

        public void StopRecording()
        {
            try
            {
                Log.srvlog.Debug("audioManager StopRecording");
                _waveIn.StopRecording();
            }
            catch (Exception ex)
            {
                Log.srvlog.Error(ex.Message);
            }
        }

        /// <summary>
        /// The capture is disposed first; restoring the endpoint or the mute state then runs on a
        /// background task that the caller cannot await.
        /// </summary>
        public async void Dispose() 
        {
            Log.srvlog.Debug("audioManager Dispose");
            _waveIn.Dispose();
            await Task.Run(() =>
            {
                if (_mode == Mode.Wasapi)
                {
                    // A non-null client means the default was switched, so it is switched back;
                    // otherwise the saved mute state is restored. Mic mode restores nothing.
                    if (_defaultDevice != null && _policyConfigClient != null) {
                        _policyConfigClient.SetDefaultEndpoint(_defaultDevice.ID, CoreAudioApi.ERole.eMultimedia);
                    }
                    else
                    {
                        _defaultDevice.AudioEndpointVolume.Mute = _defaultDeviceMute;
                    }
                }
            });
        }
    }
}
