/*
 * Runs one WebRTC peer session and carries its signalling over a SocketClientService. Start builds
 * a session and a long-running task that sets up servers, raises the start callback for RtcMode,
 * initializes the peer connection and then pumps native messages until the session token is
 * cancelled or the pump returns false. Start blocks until initialization ends, attaches handlers
 * that send SDP and ICE candidates as JSON commands and forward frames and lifecycle events to the
 * public delegates, then answers or creates an offer. StopAsync sends a bye, cancels the token and
 * waits on _webrtcDisposed, which the native OnDisposed handler sets.
 */
using LitJson;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using WebRtc.NET;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public class WebRTCService
    {
        /// <summary>
        /// Frame delegates are raised with ?., so they are optional; with no subscriber a frame is
        /// dropped.
        /// </summary>
        public ManagedConductor.OnCallbackRender OnRenderRemote;
        public ManagedConductor.OnCallbackARGBRender OnRenderARGBRemote;
        /// <summary>
        /// The mode callbacks and OnCreateOfferFinish are invoked without a null check, so the one
        /// a run reaches must be set before Start; OnConnected, OnClosed and OnDisposed are
        /// checked. Every shown call passes null as the JsonData.
        /// </summary>
        public Action<WebRTCService, JsonData> OnHostInfo;
        public Action<WebRTCService, JsonData> OnStartReceiveHost;
        public Action<WebRTCService, JsonData> OnStartClientMirror;
        public Action<WebRTCService, JsonData> OnStartCamera;
        public Action<WebRTCService, JsonData> OnCreateOfferFinish;
        public Action<WebRTCService, JsonData> OnConnected;
        public Action<WebRTCService, JsonData> OnClosed;
        public Action<WebRTCService, JsonData> OnDisposed;
        /// <summary>
        /// Assigned by Start; the signalling handlers and StopAsync send through it.
        /// </summary>
        private SocketClientService _client;
        /// <summary>
        /// Replaced on each Start; its Cancel token ends the message loop and its IsConnect flag
        /// tracks the peer connection.
        /// </summary>
        private WebRtcSession _session;

        /// <summary>
        /// Chooses which start callback the worker raises; None raises none.
        /// </summary>
        public ServiceMode RtcMode { get; set; } = ServiceMode.None;

        public string VideoDevice { get; set; } = "";

        public WebRtcSession GetSession()
        {
            return _session;
        }

        public unsafe void Start(SocketClientService context, string sdpHost, int hostWidth, int hostHeight)
        {
            _client = context;

            // Start waits on this event until InitializePeerConnection has returned, so the
            // handlers below attach to a session whose peer connection setup is finished.
            using (var go = new ManualResetEvent(false))
            {
                _session = new WebRtcSession();

                // Paired with CleanupSSL, which runs in the OnDisposed handler below.
                WebRtc.NET.ManagedConductor.InitializeSSL();

                Task.Factory.StartNew(() =>
                {
                    // Servers are added ahead of InitializePeerConnection, each with an empty user
                    // name and password.
                    if (Config.enableSTUNServer)
                    {
                        _session.WebRtc.AddServerConfig("stun:stun.l.google.com:19302", string.Empty, string.Empty);
                        _session.WebRtc.AddServerConfig("stun:stun.anyfirewall.com:3478", string.Empty, string.Empty);
                        _session.WebRtc.AddServerConfig("stun:stun.stunprotocol.org:3478", string.Empty, string.Empty);
                    }
                    // Runs on the worker thread, before audio and decode settings and before the
                    // peer connection is initialized.
                    switch (RtcMode)
                    {
                        case ServiceMode.Camera:
                            OnStartCamera(this, null);
                            break;
                        case ServiceMode.Mirror:
                            OnStartClientMirror(this, null);
                            break;
                        case ServiceMode.Display:
                            OnStartReceiveHost(this, null);
                            break;
                    }

                    _session.WebRtc.SetAudio(Config.enableAudio);
                    _session.WebRtc.SetYUVDecode(Config.yuvDecode);

                    bool connected = _session.WebRtc.InitializePeerConnection();
                    // Set on success and failure alike, so Start does not wait forever when
                    // initialization fails; its handlers and offer call still run.
                    go.Set();
                    if (connected)
                    {
                        _session.IsConnect = true;
                        Log.srvlog.Info("[webRTC]InitializePeerConnection suceessfully, entering message loop..........");
                        // The token is read again on each pass, and a false return from
                        // ProcessRTCMessages, which takes Config.webRTCdelay, also ends the loop.
                        CancellationToken token;
                        do
                        {
                            token = _session.Cancel.Token;
                        }
                        while (!token.IsCancellationRequested && _session.WebRtc.ProcessRTCMessages(Config.webRTCdelay));

                        // Cleared before Dispose, so IsConnect is false once the loop has ended.
                        _session.IsConnect = false;
                        _session.WebRtc.Dispose();
                    }
                    else
                    {
                        Log.srvlog.Error("[webRTC]InitializePeerConnection failed: " + connected);
                    }
                }, _session.Cancel.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                go.WaitOne();
            }

            // A candidate raised while the socket is unavailable is not queued; it is dropped.
            _session.WebRtc.OnIceCandidate += delegate (string sdp_mid, int sdp_mline_index, string candidate)
            {
                Log.srvlog.Info("[webRTC]OnIceCandidate:");
                if (_client.IsAvailable)
                {
                    string str = new JsonFactory().GetCandidateJson(sdp_mid, sdp_mline_index, candidate);
                    _client.Send(str, SocketClientService.InfoType.Command);
                }
            };
            // OnCreateOfferFinish is raised after the offer handling, even when the socket was
            // unavailable and nothing was sent.
            _session.WebRtc.OnSuccessOffer += delegate (string sdp)
            {
                Log.srvlog.Info("[webRTC]OnSuccessOffer: " + sdp);
                if (_client.IsAvailable)
                {
                    string str = new JsonFactory().GetOfferJson(sdp);
                    _client.Send(str, SocketClientService.InfoType.Command);
                }

                OnCreateOfferFinish(this, null);
            };
            _session.WebRtc.OnSuccessAnswer += delegate (string sdp)
            {
                Log.srvlog.Info("[webRTC]OnSuccessAnswer: " + sdp);
                if (_client.IsAvailable)
                {
                    string str = new JsonFactory().GetAnswerJson(sdp);
                    _client.Send(str, SocketClientService.InfoType.Command);
                }
            };
            // Failure and error only clear IsConnect; the loop condition does not read it, so
            // pumping goes on until cancellation.
            _session.WebRtc.OnFailure += delegate (string error)
            {
                Log.srvlog.Error("[webRTC]OnFailure: " + error);
                _session.IsConnect = false;
            };
            _session.WebRtc.OnError += delegate ()
            {
                Log.srvlog.Error("[webRTC]OnError");
                _session.IsConnect = false;
            };
            _session.WebRtc.OnDataMessage += delegate (string dmsg)
            {
                Log.srvlog.Info("[webRTC]OnDataMessage: " + dmsg);
            };
            _session.WebRtc.OnDataBinaryMessage += delegate (byte[] dmsg)
            {
                Log.srvlog.Info(string.Format("[webRTC]OnDataBinaryMessage: {0}", dmsg.Length));
            };
            _session.WebRtc.OnRenderRemote += delegate (byte* y, byte* u, byte* v, uint strideY, uint strideU, uint strideV, uint w, uint h)
            {
                OnRenderRemote?.Invoke(y, u, v, strideY, strideU, strideV, w, h);
            };
            _session.WebRtc.OnRenderARGBRemote += delegate (byte* rgb_buffer, uint w, uint h)
            {
                OnRenderARGBRemote?.Invoke(rgb_buffer, w, h);
            };
            _session.WebRtc.OnLog += (string log) =>
            {
                Log.rtclog.Info(log ?? string.Empty);
            };

            _session.WebRtc.OnConnected += delegate ()
            {
                Log.rtclog.Info("native webrtc connected.");
                if (OnConnected != null)
                {
                    OnConnected(this, null);
                }
            };
            _session.WebRtc.OnClosed += delegate ()
            {
                Log.rtclog.Info("native webrtc closed.");
                if (OnClosed != null)
                {
                    OnClosed(this, null);
                }
            };
            // Signals _webrtcDisposed after CleanupSSL, which releases the wait in StopAsync.
            _session.WebRtc.OnDisposed += delegate ()
            {
                Log.rtclog.Info("native webrtc disposed.");
                WebRtc.NET.ManagedConductor.CleanupSSL();
                _webrtcDisposed.Set();
                if (OnDisposed != null)
                {
                    OnDisposed(this, null);
                }
            };

            // The offer or answer is made only once the handlers above are attached, because the
            // running message loop raises it and its candidates at once, and drops them when no
            // handler is attached. A non-empty sdpHost is the remote offer, and this side answers
            // it. An empty string makes this side create the offer.
            if (sdpHost != "")
            {
                Log.srvlog.Info("[webRTC]Continue OnOfferRequest");
                _session.WebRtc.OnOfferRequest(sdpHost);
            }
            else
            {
                Log.srvlog.Info("[webRTC]Continue CreateOffer");
                _session.WebRtc.CreateOffer();
            }
        }
        /// <summary>
        /// Shared by all sessions of this instance: set by the native dispose handler and reset by
        /// StopAsync only after a successful wait.
        /// </summary>
        private ManualResetEvent _webrtcDisposed = new ManualResetEvent(false);

        /// <summary>
        /// The bye message is always sent first, even with no connected session. Cancelling and
        /// waiting happen once per session, also after a failure or error has set IsConnect false.
        /// If Config.waitTimeOut elapses, the event is left as is. Exceptions are logged and not
        /// rethrown.
        /// </summary>
        public async Task StopAsync()
        {
            try
            {
                // Tell other peer I will close session.
                string str = new JsonFactory().GetByeJson();
                _client.Send(str, SocketClientService.InfoType.Command);

                if(_session != null && !_session.Cancel.IsCancellationRequested)
                {
                    _session.Cancel.Cancel();
                    // The blocking WaitOne runs inside Task.Run, so the caller's thread is not
                    // held while the native side disposes.
                    if (await Task.Run(() => _webrtcDisposed.WaitOne(Config.waitTimeOut)))
                    {
                        _webrtcDisposed.Reset();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("Exception: " + ex.Message);
            }
        }
    }
}
