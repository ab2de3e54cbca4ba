/*
 * Keeps a TCP text link to a host and buffers incoming video frames for display.
 * SocketClientService connects asynchronously, then runs a byte-at-a-time receive loop and a
 * heartbeat loop. Outgoing text is newline-terminated, and incoming text is split into lines on
 * newlines, with each line passed to OnReceive. The two loops share a missed-acknowledgement
 * counter: the receive loop resets it when a line equals Config.socketAck, and the heartbeat loop
 * raises an error when it climbs past its limit. VideoBuffer queues frames, and a self-restarting
 * timer moves them onto a RenderWindow's image at a rate chosen from the queue length.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using WebRtc.NET.Utils;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Linq;
using System.IO;
using System.Windows.Media.Animation;
using System.Threading.Tasks;

namespace LormeLix
{
    /// <summary>
    /// Per-read state for the receive loop. Buffer holds the byte of the current read, ByteList
    /// gathers bytes until they decode to a whole UTF-8 character, and Sb gathers the decoded
    /// characters of the current line.
    /// </summary>
    public class StateObject
    {    // Size of receive buffer.    
        /// <summary>
        /// One byte per read lets the receive callback see each newline, and each partial
        /// multi-byte character, as it arrives.
        /// </summary>
        public const int BufferSize = 1;    // Receive buffer.    
        public byte[] Buffer = new byte[BufferSize];    // Received data string. 	
        //Create a StringBuilder object for the accumulating data    
        public StringBuilder Sb = new StringBuilder();
        public List<byte> ByteList = new List<byte>();
    }

    /// <summary>
    /// Results are reported through the Action fields, which are invoked directly, so each handler
    /// must be assigned before Start or Stop is called.
    /// </summary>
    public class SocketClientService
    {
        public enum InfoType
        {
            ClientInfo,
            Command
        }

        /// <summary>
        /// Set by the receive loop when an acknowledgement line arrives and cleared by each
        /// heartbeat; its value is written to the log.
        /// </summary>
        private bool receiveAck =true;
        /// <summary>
        /// Windows Sockets error codes: 10054 is a connection reset by the peer and 10061 is a
        /// refused connection.
        /// </summary>
        private readonly int errorCodeWSAECONNRESET = 10054;
        private readonly int errorCodeWSAECONNREFUSED = 10061;
        /// <summary>
        /// Heartbeats sent since the last acknowledgement, shared by the heartbeat loop, which
        /// raises it, and the receive callback, which resets it to 0.
        /// </summary>
        private int notReceiveAckCount = 0;


        public Guid ID { get; }
        public readonly string hostIP;
        public readonly int hostPort;
        public bool Closing { get; set; }

        public Action<SocketClientService, object> OnConnect;
        public Action<SocketClientService, object> OnConnectFail;
        public Action<SocketClientService, object> OnSend;
        public Action<SocketClientService, object> OnReceive;
        public Action<SocketClientService, object> OnServerDown;
        public Action<SocketClientService, object> OnError;

        private Socket clientSocket;

        public bool IsAvailable
        {
            get
            {
                return clientSocket != null && !Closing && clientSocket.Connected;
            }
        }

        public SocketClientService(string ip, ushort port)
        {
            hostIP = ip;
            hostPort = port;
            ID = Guid.NewGuid();
        }

        public void Start()
        {
            try
            {
                // IPAddress.Parse throws on a malformed address, and the catch reports this
                // through OnConnectFail instead of to the caller; the InterNetwork socket takes
                // IPv4 addresses.
                IPEndPoint ipE = new IPEndPoint(IPAddress.Parse(hostIP), hostPort);
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The connect completes in ConnectCallBack, and the socket is passed as state so
                // the callback ends that same connect.
                clientSocket.BeginConnect(ipE, ConnectCallBack, clientSocket);
            }
            catch (Exception ex)
            {
                OnConnectFail.Invoke(this, "[Start] " + ex.Message);
            }
        }

        /// <summary>
        /// Closing is set first, so that the heartbeat loop does not report an error when it ends
        /// and a late connect is shut down and closed. The stop command is queued before the
        /// shutdown and close.
        /// </summary>
        public void Stop()
        {
            try
            {
                Log.srvlog.Info("Stop socket by user.");
                Closing = true;
                var stopJson = new JsonFactory().GetConnectionStopJson();
                Send(stopJson, InfoType.Command);
                clientSocket.Shutdown(SocketShutdown.Both);
                clientSocket.Close();
            }
            catch (Exception ex)
            {
                OnError.Invoke(this, "[Stop]" + ex.Message);
            }
        }

        private void ConnectCallBack(IAsyncResult iar)
        {
            Socket tmpSocket = (Socket)iar.AsyncState;
            try
            {
                // EndConnect throws a SocketException when the connect failed, which sends control
                // to the catch below.
                tmpSocket.EndConnect(iar);
                // Stop may have run while the connect was pending; the new connection is then
                // closed without raising OnConnect or starting the loops.
                if (Closing)
                {
                    clientSocket.Shutdown(SocketShutdown.Both);
                    clientSocket.Close();
                    return;
                }

                OnConnect.Invoke(this, "Server Host Connected.");

                // The receive loop starts before the heartbeat, so the acknowledgement to the
                // first heartbeat can be read.
                Receive();
                Heartbeat();
            }
            catch (SocketException e)
            {
                if (e.ErrorCode == errorCodeWSAECONNREFUSED)
                {
                    OnConnectFail.Invoke(this, "Server down or port not open.");
                }
                else
                {
                    OnConnectFail.Invoke(this, e.Message);
                }
            }
        }

        /// <summary>
        /// Starting from 0 with no replies, beats go out at counts 0, 1 and 2, which leaves the
        /// count at 3, so the loop ends after three unanswered beats; each acknowledgement resets
        /// the count and keeps the loop going.
        /// </summary>
        private async void Heartbeat()
        {
            while (notReceiveAckCount <= 2)
            {
                Log.srvlog.Info($"[Heartbeat]receiveAck: {receiveAck}");
                Log.srvlog.Info($"[Heartbeat]notReceiveAckCount: {notReceiveAckCount}");
                receiveAck = false;
                notReceiveAckCount++;
                // Waiting for both the send and the delay makes each beat last at least
                // Config.heartbeatMs.
                await Task.WhenAll(Task.Run(() =>
                {
                    Send(Config.socketHi, InfoType.Command);
                }), Task.Delay(Config.heartbeatMs));
            }
            // When Stop has set Closing, the loop's end is expected and no error is raised.
            if(!Closing)
            {
                Log.srvlog.Info($"[Heartbeat]receiveAck: {receiveAck}");
                Log.srvlog.Info($"[Heartbeat]notReceiveAckCount: {notReceiveAckCount}");
                OnError.Invoke(this, "[Heartbeat]" + string.Empty);
            }
        }

        public void Send(string msg,InfoType type)
        {
            // Nothing is sent before Start has created the socket, and nothing is sent for an
            // empty message.
            if (clientSocket == null || msg == string.Empty) return;
            // The newline is the delimiter the receive callback splits lines on, and the text
            // passed to OnSend keeps it.
            msg += "\n";
            byte[] tmp = Encoding.UTF8.GetBytes(msg);
            try
            {
                // Errors when starting the send reach the outer catch, and errors on completion
                // reach the inner one; both go to OnError.
                clientSocket.BeginSend(tmp, 0, tmp.Length, SocketFlags.None, asyncResult =>
                {
                    try
                    {
                        clientSocket.EndSend(asyncResult);
                        OnSend.Invoke(this, msg);
                    }
                    catch (Exception e)
                    {
                        OnError.Invoke(this, "[Send]" + e.Message);
                    }
                }, null);
            }
            catch (Exception e)
            {
                OnError.Invoke(this, "[Send]" + e.Message);
            }
        }

        public void Receive()
        {
            try
            {
                if (clientSocket == null) 
                    return;
                StateObject state = new StateObject();
                clientSocket.BeginReceive(state.Buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception e)
            {
                OnError.Invoke(this, "[Receive]" + e.Message);
            }
        }

        /// <summary>
        /// Handles one received byte and then issues the next read, so the chain of callbacks forms
        /// the receive loop.
        /// </summary>
        private void ReceiveCallback(IAsyncResult iar)
        {
            try
            {
                if (clientSocket == null) 
                    return;
                StateObject state = (StateObject)iar.AsyncState;

                try
                {
                    // No byte read: the peer closed or the socket was shut down, so the loop
                    // ends here and the heartbeat reports a lost link.
                    if (clientSocket.EndReceive(iar) == 0)
                    {
                        Log.srvlog.Info("[SocketClient]Receive ended.");
                        return;
                    }
                    state.ByteList.Add(state.Buffer.First());

                    // The gathered bytes are decoded together, so a multi-byte character is
                    // appended only once all of its bytes are in.
                    var receive = Encoding.UTF8.GetString(state.ByteList.ToArray(), 0, state.ByteList.Count);
                    // An incomplete sequence decodes to the replacement character and ByteList is
                    // kept; for example, a two-byte character gives U+FFFD after its first byte
                    // and the real character after its second.
                    if (receive == "\uFFFD")
                    {
                        //ignor this situation
                    }
                    else if (receive == "\n")
                    {
                        // An acknowledgement line resets the heartbeat counter and is still passed
                        // to OnReceive like any other line.
                        if (state.Sb.ToString() == Config.socketAck)
                        {
                            receiveAck = true;
                            notReceiveAckCount = 0;
                        }

                        OnReceive.Invoke(this, state.Sb.ToString());
                        // The fresh state drops the finished line and the newline byte still held
                        // in ByteList.
                        state = new StateObject();
                    }
                    else
                    {
                        // ByteList is cleared only here, after its bytes have become a complete
                        // character.
                        state.Sb.Append(receive);
                        state.ByteList.Clear();
                    }

                    // The next single-byte read is issued after each byte, which keeps the receive
                    // loop running until the socket fails or a read returns no byte.
                    clientSocket.BeginReceive(state.Buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                }
                catch(ObjectDisposedException ODex)
                {
                    // This is raised once Stop has closed the socket, and the loop ends with a log
                    // entry.
                    Log.srvlog.Error($"[SocketClient]ObjectDisposedException: {ODex.Message}");
                }
            }
            catch (SocketException e)
            {
                // A reset by the peer is reported as the server going down rather than as a
                // general error.
                if (e.ErrorCode == errorCodeWSAECONNRESET)
                {
                    OnServerDown.Invoke(this, "Server down.");
                }
                else
                {
                    OnError.Invoke(this, "[ReceiveCallback]" + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// A jitter buffer. Frames are shown from a single-shot timer that is restarted after each
    /// tick, so ticks never overlap, until the window has closed.
    /// </summary>
    public class VideoBuffer
    {
        private RenderWindow parent;

        private const int defaultBufferSize = 10;
        /// <summary>
        /// In milliseconds: the poll interval when the queue is empty, and the numerator of the
        /// frame interval.
        /// </summary>
        private const int emptyFrameTick = 1000;

        private int frameRate = 20;


        /// <summary>
        /// Filled by AddFrame's caller and drained on the timer thread, which is why it is a
        /// concurrent queue.
        /// </summary>
        public ConcurrentQueue<ImageSource> videoBuffer;
        private System.Timers.Timer timer;

        public VideoBuffer(RenderWindow window)
        {
            parent = window;
            videoBuffer = new ConcurrentQueue<ImageSource>();

            // The first tick comes after one idle interval.
            timer = new System.Timers.Timer(emptyFrameTick);
            timer.AutoReset = false; // 自動重設為 false
            timer.Elapsed += OnTimerEvent;
            timer.Start();
        }

        ~VideoBuffer()
        {
            videoBuffer.Clear();
            parent = null;
        }

        public void AddFrame(ImageSource frame)
        {
            // With a default size of 10, once more than 20 frames are waiting, the oldest is
            // dropped before the new one is added.
            if(videoBuffer.Count > defaultBufferSize * 2)
            {
                videoBuffer.TryDequeue(out _);
            }
            videoBuffer.Enqueue(frame);
            AdjustFrameRate();
        }

        private void AdjustFrameRate()
        {
            // More than 15 queued frames gives 30 fps to drain the queue, fewer than 5 gives 10
            // fps (defaultBufferSize doubles as the rate) to let it refill, and otherwise the rate
            // is 20 fps.
            if (videoBuffer.Count > defaultBufferSize * 1.5)
            {
                frameRate = 30;
            }
            else if(videoBuffer.Count < defaultBufferSize * 0.5)
            {
                frameRate = defaultBufferSize;
            }
            else
            {
                //default setting maintan
                frameRate = 20;
            }
        }

        private double CountInterval()
        {
            // Integer division gives 1000/30 = 33 ms, 1000/20 = 50 ms and 1000/10 = 100 ms.
            return emptyFrameTick / frameRate;
        }

        private void OnTimerEvent(Object source, System.Timers.ElapsedEventArgs args)
        {
            // After the window closes, the timer is disposed and not restarted, which ends
            // playback.
            if (parent.IsClosed)
            {
                timer.Dispose();
                return;
            }
            if (videoBuffer.TryDequeue(out var frame))
            {
                // Elapsed runs on a thread-pool thread, so the image is set through the window's
                // Dispatcher.
                parent.Dispatcher.BeginInvoke(new Action(() => { parent.RemoteImage.Source = frame; }));
                timer.Interval = CountInterval();
                timer.Start();
            }
            else
            {
                timer.Interval = emptyFrameTick;
                timer.Start();
            }
        }
    }


}
