/*
 * Receives an H.264 stream over a WebSocket and decodes it with FFmpeg, passing decoded frames out
 * through DecoderCallback. Connect wires the socket's handlers and then connects on a worker
 * thread. Once the socket is open, the UI thread clears the main window's IsServiceLocked and
 * sends a synchronization request. Messages are decoded one at a time in order through a
 * SerialQueue. While _needReconnect is set, each close triggers a reconnect after CloseWaitTime;
 * CloseTcpClient clears the flag, closes the socket and disposes the decoder after the same wait.
 */
using System.Threading.Tasks;
using System.Windows;
using FFmpeg.AutoGen;
using WebRtc.NET.Utils;
using WebSocketSharp;

namespace LormeLix
{
    public class SynchronizeManager
    {
        private WebSocket _webSocket;

        private readonly FFmpegDecoder _ffmpegDecoder;

        private const int CloseWaitTime = 1000;

        public FFmpegDecoder.FFmpegDecoderCallback DecoderCallback
        {
            get => _ffmpegDecoder.YUVCallback;
            set => _ffmpegDecoder.YUVCallback = value;
        }
        
        /// <summary>
        /// Volatile because CloseTcpClient writes it on the caller's thread while the socket's
        /// event threads read it.
        /// </summary>
        private volatile bool _needReconnect = true;

        public SynchronizeManager()
        {
            _ffmpegDecoder = new FFmpegDecoder(AVCodecID.AV_CODEC_ID_H264);
        }

        public void Connect(string ip, int port)
        {
            // A new queue for each Connect call, captured by the message handler.
            var queue = new SerialQueue();
            _webSocket = new WebSocket($"ws://{ip}:{port}/");

            _webSocket.OnOpen += (sender, e) =>
            {
                Log.srvlog.Debug("websocket OnOpen");
            };

            _webSocket.OnMessage += async (sender, e) =>
            {
                Log.srvlog.Debug("websocket OnMessage");

                // Queuing the raw bytes keeps decode calls serialized and in arrival order, even
                // if message events overlap.
                await queue.Enqueue(() => { _ffmpegDecoder.Decode(e.RawData); });
            };

            _webSocket.OnError += (sender, e) =>
            {
                Log.srvlog.Debug("websocket OnError");
                Log.srvlog.Debug(e.Exception);
                Log.srvlog.Debug(e.Message);
            };

            _webSocket.OnClose += async (sender, e) =>
            {
                Log.srvlog.Debug("websocket OnClose");
                Log.srvlog.Debug(e.Code);
                Log.srvlog.Debug(e.Reason);

                if (_needReconnect)
                {
                    Log.srvlog.Debug("websocket Reconnect");
                    _webSocket.Close();
                    await Task.Delay(CloseWaitTime);
                    // Checked again after the delay, because CloseTcpClient may have cleared the
                    // flag during the wait.
                    if (_needReconnect)
                    {
                        _ = Task.Run(ConnectAndRequest);
                    }
                }
            };
            
            _ = Task.Run(ConnectAndRequest);
        }

        /// <summary>
        /// The request goes out once Connect has returned: a message that arrived while
        /// WebSocketSharp still ran OnOpen would be dispatched through a delegate's BeginInvoke,
        /// which .NET does not support, and lost.
        /// </summary>
        private void ConnectAndRequest()
        {
            _webSocket.Connect();
            // A connect that does not reach Open returns without unlocking the service or sending
            // anything.
            if (_webSocket.ReadyState != WebSocketState.Open)
            {
                return;
            }

            // Invoke blocks this worker thread until the UI-thread work, including the send, has
            // finished.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = Application.Current.MainWindow as MainWindow;
                window.IsServiceLocked = false;

                var jf = new JsonFactory();
                var json = jf.GetSynchronizationJson();
                _webSocket.Send(json);
            });
        }

        public async void CloseTcpClient()
        {
            if (_webSocket == null)
            {
                return;
            }

            // Cleared before Close so that the OnClose handler does not schedule a reconnect.
            _needReconnect = false;
            
            _webSocket.Close();
            // The decoder is disposed only after CloseWaitTime, one second after the socket is
            // told to close.
            await Task.Delay(CloseWaitTime);
            _ffmpegDecoder.Dispose();
        }
    }
}
