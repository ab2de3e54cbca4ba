// Stands in for WebRtc.NET.ManagedConductor, the C++/CLI wrapper of the native WebRTC peer
// connection, which no registry serves. The engine is not rebuilt: this plain stand-in keeps the
// state the calls set and answers the signalling calls as the engine does, through callbacks that
// ProcessRTCMessages raises on the thread that pumps it. It builds its offer or answer from its own
// tracks, gives one host candidate, and reports the connection once both descriptions and a
// remote candidate are known. It sends and receives no media, so the render callbacks never fire.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace WebRtc.NET
{
    public unsafe class ManagedConductor : IDisposable
    {
        public delegate void OnCallbackRender(byte* y, byte* u, byte* v, uint strideY, uint strideU, uint strideV, uint w, uint h);

        public delegate void OnCallbackARGBRender(byte* argb, uint w, uint h);

        public event Action<string, int, string> OnIceCandidate;
        public event Action<string> OnSuccessOffer;
        public event Action<string> OnSuccessAnswer;
        public event Action<string> OnFailure;
        public event Action OnError;
#pragma warning disable CS0067 // No data channel and no remote media: these are never raised.
        public event Action<string> OnDataMessage;
        public event Action<byte[]> OnDataBinaryMessage;
        public event OnCallbackRender OnRenderRemote;
        public event OnCallbackARGBRender OnRenderARGBRemote;
#pragma warning restore CS0067
        public event Action<string> OnLog;
        public event Action OnConnected;
        public event Action OnClosed;
        public event Action OnDisposed;

        private static int _sslUsers;

        private readonly object _lock = new object();
        private readonly List<string> _iceServers = new List<string>();
        // Callbacks wait here until ProcessRTCMessages runs them on the pumping thread.
        private readonly Queue<Func<bool>> _messages = new Queue<Func<bool>>();
        private readonly AutoResetEvent _messageReady = new AutoResetEvent(false);
        private readonly long _sessionId = DateTime.UtcNow.Ticks;
        private bool _audio;
        private bool _yuvDecode;
        private bool _audioTrackEnabled = true;
        private bool _videoTrackEnabled = true;
        private bool _initialized;
        private bool _disposed;
        private string _localDescription;
        private string _remoteDescription;
        private string _candidateMid;
        private bool _remoteCandidate;
        private bool _connected;
        private IntPtr _frame;
        private long _framesPushed;
        private long _audioFramesPushed;

        /// <summary>
        /// InitializeSSL and CleanupSSL only keep a count of callers in this stub, while the native
        /// wrapper sets up and tears down the WebRTC SSL library.
        /// </summary>
        public static void InitializeSSL()
        {
            Interlocked.Increment(ref _sslUsers);
        }

        public static void CleanupSSL()
        {
            if (Interlocked.Decrement(ref _sslUsers) < 0)
            {
                Interlocked.Exchange(ref _sslUsers, 0);
            }
        }

        /// <summary>
        /// Only the URI is kept and the username and password are dropped, unlike the native
        /// wrapper, which puts all three into the ICE server entry.
        /// </summary>
        public void AddServerConfig(string uri, string username, string password)
        {
            lock (_lock)
            {
                _iceServers.Add(uri);
            }
        }

        public void SetAudio(bool enable)
        {
            _audio = enable;
        }

        public void SetYUVDecode(bool yuv)
        {
            _yuvDecode = yuv;
        }

        public bool InitializePeerConnection()
        {
            lock (_lock)
            {
                if (_initialized || _disposed)
                {
                    return false;
                }
                _initialized = true;
            }
            Log($"peer connection created: {_iceServers.Count} ice server(s), audio {_audio}, yuv decode {_yuvDecode}");
            return true;
        }

        /// <summary>
        /// Waits up to delay milliseconds for callbacks and runs those that have a handler. False
        /// once the connection has been disposed.
        /// </summary>
        public bool ProcessRTCMessages(int delay)
        {
            _messageReady.WaitOne(Math.Max(delay, 0));
            while (true)
            {
                Func<bool> message;
                lock (_lock)
                {
                    if (_messages.Count == 0)
                    {
                        break;
                    }
                    message = _messages.Peek();
                }
                // A callback whose event has no handler yet keeps itself and those after it queued.
                if (!message())
                {
                    break;
                }
                lock (_lock)
                {
                    if (_messages.Count > 0 && _messages.Peek() == message)
                    {
                        _messages.Dequeue();
                    }
                }
            }
            return !_disposed;
        }

        public void CreateOffer()
        {
            if (!RequirePeerConnection())
            {
                return;
            }
            string offer = BuildDescription("offer", null);
            lock (_lock)
            {
                _localDescription = offer;
            }
            Post(() => Raise(OnSuccessOffer, offer));
            PostLocalCandidate();
        }

        public void OnOfferRequest(string sdp)
        {
            if (!RequirePeerConnection())
            {
                return;
            }
            if (!IsDescription(sdp))
            {
                Post(() => Raise(OnFailure, "Failed to set remote offer: not a session description"));
                return;
            }
            string answer = BuildDescription("answer", sdp);
            lock (_lock)
            {
                _remoteDescription = sdp;
                _localDescription = answer;
            }
            Post(() => Raise(OnSuccessAnswer, answer));
            PostLocalCandidate();
            CheckConnected();
        }

        public void OnOfferReply(string type, string sdp)
        {
            if (!RequirePeerConnection())
            {
                return;
            }
            if ((type != "answer" && type != "pranswer") || !IsDescription(sdp) || _localDescription == null)
            {
                Post(() => Raise(OnFailure, $"Failed to set remote {type}"));
                return;
            }
            lock (_lock)
            {
                _remoteDescription = sdp;
            }
            CheckConnected();
        }

        public void AddIceCandidate(string sdp_mid, int sdp_mline_index, string candidate)
        {
            if (!RequirePeerConnection())
            {
                return;
            }
            if (string.IsNullOrEmpty(candidate))
            {
                Post(() => Raise(OnFailure, "Failed to apply the received candidate"));
                return;
            }
            lock (_lock)
            {
                _remoteCandidate = true;
            }
            CheckConnected();
        }

        public void PushAudio(void* audio_data, int bits_per_sample, int sample_rate, ulong number_of_channels, ulong number_of_frames)
        {
            // No media is sent; the stand-in only counts what the audio track would carry.
            if (_connected && _audio && _audioTrackEnabled && audio_data != null)
            {
                Interlocked.Add(ref _audioFramesPushed, (long)number_of_frames);
            }
        }

        public void SetAudioTrackEnabled(bool enable)
        {
            _audioTrackEnabled = enable;
        }

        public void SetVideoTrackEnabled(bool enable)
        {
            _videoTrackEnabled = enable;
        }

        public void SetVideoCapturer(int width, int height, int rotation, int fps, int minBitrate, int maxBitrate)
        {
            Log($"video capturer {width}x{height} rotation {rotation} at {fps} fps, {minBitrate}-{maxBitrate} kbps");
        }

        public bool PeerConnectionActive()
        {
            return _connected && !_disposed;
        }

        /// <summary>
        /// Points the video source at the next frame; the last argument is the frame's type or
        /// stride as the capturer gives it.
        /// </summary>
        public void SetYuvBuffer(byte* buffer, int width, int height, int stride)
        {
            _frame = (IntPtr)buffer;
        }

        public void PushFrame()
        {
            // No media is sent; a frame counts only while the video track carries one.
            if (_connected && _videoTrackEnabled && _frame != IntPtr.Zero)
            {
                Interlocked.Increment(ref _framesPushed);
            }
        }

        public void DeleteRGBBuffer(byte* buffer)
        {
            // Remote frames are never handed out, so there is no buffer of the stand-in's to free.
        }

        public void Dispose()
        {
            bool wasConnected;
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                wasConnected = _connected;
                _connected = false;
                _messages.Clear();
            }
            _messageReady.Set();
            Log($"peer connection closed after {_framesPushed} video frame(s) and {_audioFramesPushed} audio frame(s)");
            if (wasConnected)
            {
                OnClosed?.Invoke();
            }
            OnDisposed?.Invoke();
        }

        private bool RequirePeerConnection()
        {
            if (_initialized && !_disposed)
            {
                return true;
            }
            Post(() => Raise(OnError));
            return false;
        }

        private void PostLocalCandidate()
        {
            // One host candidate on the first media section.
            string candidate = $"candidate:1 1 udp 2122260223 127.0.0.1 {Random.Shared.Next(49152, 65536)} typ host generation 0";
            string mid = _candidateMid;
            Post(() => Raise(OnIceCandidate, mid, 0, candidate));
        }

        private void CheckConnected()
        {
            lock (_lock)
            {
                if (_connected || _localDescription == null || _remoteDescription == null || !_remoteCandidate)
                {
                    return;
                }
                _connected = true;
            }
            Post(() => Raise(OnConnected));
        }

        private string BuildDescription(string type, string offer)
        {
            // An answer takes the offer's media sections in order; an offer has the own tracks:
            // audio when SetAudio enabled it, and video.
            var kinds = new List<string>();
            var mids = new List<string>();
            if (offer != null)
            {
                foreach (string line in offer.Split('\n'))
                {
                    string text = line.TrimEnd('\r');
                    if (text.StartsWith("m="))
                    {
                        kinds.Add(text.Substring(2).Split(' ')[0]);
                        mids.Add((kinds.Count - 1).ToString());
                    }
                    else if (text.StartsWith("a=mid:") && mids.Count > 0)
                    {
                        mids[mids.Count - 1] = text.Substring(6);
                    }
                }
            }
            else
            {
                if (_audio)
                {
                    kinds.Add("audio");
                }
                kinds.Add("video");
                for (int i = 0; i < kinds.Count; i++)
                {
                    mids.Add(i.ToString());
                }
            }

            var sdp = new StringBuilder();
            sdp.Append("v=0\r\n");
            sdp.Append($"o=- {_sessionId} 2 IN IP4 127.0.0.1\r\n");
            sdp.Append("s=-\r\nt=0 0\r\n");
            _candidateMid = mids.Count > 0 ? mids[0] : "0";
            sdp.Append("a=group:BUNDLE ").Append(string.Join(" ", mids)).Append("\r\n");
            for (int i = 0; i < kinds.Count; i++)
            {
                string kind = kinds[i];
                bool own = kind == "video" || (kind == "audio" && _audio);
                string payload = kind == "audio" ? "111" : kind == "video" ? "96" : "0";
                sdp.Append($"m={kind} 9 UDP/TLS/RTP/SAVPF {payload}\r\n");
                sdp.Append("c=IN IP4 0.0.0.0\r\n");
                sdp.Append($"a=mid:{mids[i]}\r\n");
                sdp.Append(type == "offer" ? "a=setup:actpass\r\n" : "a=setup:active\r\n");
                if (kind == "audio")
                {
                    sdp.Append("a=rtpmap:111 opus/48000/2\r\n");
                }
                else if (kind == "video")
                {
                    sdp.Append("a=rtpmap:96 H264/90000\r\n");
                }
                sdp.Append(own ? "a=sendrecv\r\n" : "a=recvonly\r\n");
            }
            return sdp.ToString();
        }

        private static bool IsDescription(string sdp)
        {
            return !string.IsNullOrEmpty(sdp) && sdp.StartsWith("v=0");
        }

        private void Post(Func<bool> message)
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _messages.Enqueue(message);
            }
            _messageReady.Set();
        }

        private static bool Raise(Action handler)
        {
            handler?.Invoke();
            return handler != null;
        }

        private static bool Raise<T>(Action<T> handler, T arg)
        {
            handler?.Invoke(arg);
            return handler != null;
        }

        private static bool Raise(Action<string, int, string> handler, string mid, int index, string candidate)
        {
            handler?.Invoke(mid, index, candidate);
            return handler != null;
        }

        private void Log(string message)
        {
            OnLog?.Invoke(message);
        }
    }
}
