using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using FFmpeg.AutoGen;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// Brings the receiver's camera and microphone to this PC (BYOM): each source arrives on its
    /// own websocket of the receiver. Camera messages are H.264 that the decoder turns into I420
    /// frames for DecoderCallback; microphone messages are PCM in Config's format, played into the
    /// virtual microphone through WaveOutService.
    /// </summary>
    public class ByomManager
    {
        public enum ByomSourceType
        {
            Camera,
            Microphone
        }

        public event FFmpegDecoder.FFmpegDecoderCallback DecoderCallback;

        private FFmpegDecoder _videoDecoder;
        private WaveOutService _waveOut;
        private ClientWebSocket _videoSocket;
        private ClientWebSocket _audioSocket;
        private SerialQueue _videoQueue = new SerialQueue();
        private volatile bool _audioMuted;

        public void CreateDecoder(ByomSourceType sourceType)
        {
            Log.srvlog.Debug($"[ByomManager.CreateDecoder] {sourceType}");
            if (sourceType == ByomSourceType.Camera)
            {
                var decoder = new FFmpegDecoder(AVCodecID.AV_CODEC_ID_H264);
                decoder.YUVCallback = (y, u, v, strideY, strideU, strideV, width, height) =>
                {
                    DecoderCallback?.Invoke(y, u, v, strideY, strideU, strideV, width, height);
                };
                _videoDecoder = decoder;
            }
            else
            {
                _waveOut = new WaveOutService();
                _waveOut.Start();
            }
        }

        public void Connect(ByomSourceType sourceType, string ip, int port)
        {
            Log.srvlog.Debug($"[ByomManager.Connect] {sourceType} ws://{ip}:{port}/");
            var socket = new ClientWebSocket();
            if (sourceType == ByomSourceType.Camera)
            {
                _videoSocket = socket;
            }
            else
            {
                _audioSocket = socket;
            }
            _ = ReceiveAsync(sourceType, socket, new Uri($"ws://{ip}:{port}/"));
        }

        /// <summary>
        /// Hands each binary message to the decoder or the audio output. The receiver starts
        /// streaming at once, so .NET's own websocket takes it: WebSocketSharp dispatches a message
        /// that arrives while it still opens through a delegate's BeginInvoke, which .NET does not
        /// support.
        /// </summary>
        private async Task ReceiveAsync(ByomSourceType sourceType, ClientWebSocket socket, Uri uri)
        {
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
                var buffer = new byte[64 * 1024];
                var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Log.srvlog.Debug($"[ByomManager] {sourceType} websocket OnClose: {result.CloseStatus} {result.CloseStatusDescription}");
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    byte[] data = message.ToArray();
                    message.SetLength(0);
                    if (sourceType == ByomSourceType.Camera)
                    {
                        var decoder = _videoDecoder;
                        // Decoded one after another, off the socket's thread.
                        _ = _videoQueue.Enqueue(() => decoder?.Decode(data));
                    }
                    else if (!_audioMuted)
                    {
                        _waveOut?.AddSamples(data);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Debug($"[ByomManager] {sourceType} websocket OnError: {ex.Message}");
            }
            finally
            {
                socket.Dispose();
            }
        }

        /// <summary>
        /// Closes the source's websocket and releases its decoder or audio output. The camera's
        /// handlers are dropped too, since the next CreateDecoder comes with new ones.
        /// </summary>
        public void CloseTcpClient(ByomSourceType sourceType)
        {
            Log.srvlog.Debug($"[ByomManager.CloseTcpClient] {sourceType}");
            if (sourceType == ByomSourceType.Camera)
            {
                _videoSocket?.Abort();
                _videoSocket = null;
                DecoderCallback = null;
                var decoder = _videoDecoder;
                _videoDecoder = null;
                if (decoder != null)
                {
                    // Queued behind the frames still waiting to be decoded.
                    _ = _videoQueue.Enqueue(() => decoder.Dispose());
                }
            }
            else
            {
                _audioSocket?.Abort();
                _audioSocket = null;
                _waveOut?.Stop();
                _waveOut = null;
            }
        }

        /// <summary>
        /// While muted, received microphone samples are dropped.
        /// </summary>
        public void MuteAudioOutput()
        {
            _audioMuted = true;
            _waveOut?.ClearBuffer();
        }

        public void UnmuteAudioOutput()
        {
            _audioMuted = false;
        }
    }
}
