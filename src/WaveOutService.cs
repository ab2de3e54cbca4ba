/*
 * Plays incoming PCM audio through a shared-mode WASAPI render endpoint picked by friendly name.
 * Start must run before AddSamples, ClearBuffer or IsBufferFull, because it creates the buffer
 * those methods use. Samples are queued in a bounded buffer that the output device drains.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Linq;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public class WaveOutService
    {
        // Audio buffer duration: 200ms allows moderate delay to absorb network jitter
        private const int AudioBufferDurationMs = 200;
        // WASAPI latency: 10ms primary (low latency for mirroring)
        private const int WasapiLatencyMs = 10;
        // WASAPI fallback latency: 20ms for devices that don't support 10ms
        private const int WasapiFallbackLatencyMs = 20;

        IWavePlayer _waveOut;
        BufferedWaveProvider _provider;

        public void Start()
        {
            // The buffer holds AudioBufferDurationMs of audio in the configured format; at 48 kHz,
            // 16-bit stereo that is 192,000 bytes per second, so about 38,400 bytes.
            _provider = new BufferedWaveProvider(new WaveFormat(Config.SampleRate, Config.BitsPerSample, Config.Channels), TimeSpan.FromMilliseconds(AudioBufferDurationMs));
            // When the buffer is full, new samples are dropped instead of raising an exception.
            _provider.DiscardOnBufferOverflow = true;

            MMDeviceCollection devices;
            using (var deviceEnum = new MMDeviceEnumerator())
            {
                devices = deviceEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            }

            // Takes the first active render endpoint whose friendly name exactly equals the fixed
            // string.
            MMDevice ins_mic = devices.FirstOrDefault(d => d.DeviceFriendlyName == "InstaShare 2 Microphone");
            if (ins_mic != null)
            {
                Log.srvlog.Info("find InstaShare 2 Microphone device");
                try
                {
                    _waveOut = new WasapiOut(ins_mic, AudioClientShareMode.Shared, false, WasapiLatencyMs);
                    _waveOut.Init(_provider);
                }
                catch (Exception ex)
                {
                    Log.srvlog.Warn($"WasapiOut failed with {WasapiLatencyMs}ms latency, falling back to {WasapiFallbackLatencyMs}ms: {ex.Message}");
                    // The failed output is disposed before a second attempt at the longer latency;
                    // if that attempt also throws, the exception leaves Start.
                    _waveOut?.Dispose();
                    _waveOut = new WasapiOut(ins_mic, AudioClientShareMode.Shared, false, WasapiFallbackLatencyMs);
                    _waveOut.Init(_provider);
                }

                _waveOut.Volume = 1f;
                _waveOut.Play();
            }
            else
            {
                // No output is created, but the buffer still exists, so AddSamples keeps filling
                // it and nothing plays.
                Log.srvlog.Error("can NOT find InstaShare 2 Microphone device");
            }
        }

        public void Stop()
        {
            _waveOut?.Stop();
            _waveOut?.Dispose();
        }

        public void AddSamples(byte[] data)
        {
            _provider.AddSamples(data, 0, data.Length);
        }

        public void AddSamples(byte[] data, int count)
        {
            _provider.AddSamples(data, 0, count);
        }

        public void ClearBuffer()
        {
            _provider.ClearBuffer();
        }

        public bool IsBufferFull()
        {
            int bufferLength = _provider.BufferLength;
            int bufferedBytes = _provider.BufferedBytes;

            Log.srvlog.Debug($"[WaveOutService] Buffer size: {bufferLength}, Buffered: {bufferedBytes}");

            // Reports full at half capacity; with a 38,400-byte buffer it returns true from 19,200
            // buffered bytes.
            return bufferedBytes >= (bufferLength / 2);
        }

    }
}
