/*
 * Finds hosts on the network by sending a fixed string to the configured broadcast endpoint every
 * second from UDP port 20002 and reading the replies on the same socket. Start sends one broadcast
 * at once, begins an asynchronous receive and starts a timer for the repeats. Each completed
 * receive parses the datagram and then starts the next receive. Two JSON reply forms are handled:
 * one carries hostName and hostIp, the other a type and name, with the sender's address used as
 * the IP. Each host is reported through OnUdpCallback, marked as a favorite when its uid matches a
 * saved favorite device.
 */
using LitJson;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public class UdpBroadcast
    {
        private IPEndPoint _broadcastEndPoint = new IPEndPoint(IPAddress.Parse(Config.udpBroadcastAddress), Config.udpBroadcastPort);
        
        private const int Port = 20002;
        
        private const double Interval = 1000;
        
        private const int ReceiveTimeout = 1000;
        
        /// <summary>
        /// An incoming datagram equal to this string, such as a broadcast looped back to this
        /// socket, is skipped without parsing.
        /// </summary>
        private const string BroadcastString = "InstaShare2InstaShare2InstaShare2";
        
        public Action<Host> OnUdpCallback;

        private UdpClient _udp;
        
        private Timer _timer;

        public void Start()
        {
            _udp = new UdpClient(Port);
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, ReceiveTimeout);
            _udp.EnableBroadcast = true;
            
            Broadcast();
            
            _udp.BeginReceive(ReceiveCallback, _udp);
            
            _timer = new Timer { Interval = Interval };
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so sends here can run
            // alongside receive callbacks on the same UdpClient.
            _timer.Elapsed += delegate { Broadcast(); };
            _timer.Start();
        }
        
        public void Stop()
        {
            _timer?.Stop();
            // Closing the socket makes the pending EndReceive throw; the outer catch logs it and
            // the receive chain ends.
            _udp?.Close();
        }

        private void Broadcast()
        {
            byte[] buffer = Encoding.UTF8.GetBytes(BroadcastString);
            _udp.Send(buffer, buffer.Length, _broadcastEndPoint);
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // A placeholder that EndReceive overwrites with the sender's address.
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);

                byte[] bytes = _udp.EndReceive(ar, ref remoteEP);
                string str = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

                var isFavorite = false;

                try
                {
                    if (str != BroadcastString)
                    {
                        JsonData js = JsonMapper.ToObject(str);

                        // A missing uid becomes an empty string, which still matches a favorite
                        // stored with an empty Uid.
                        var uid = js.ContainsKey("uid") ? js["uid"].ToString() : "";

                        if (js.ContainsKey("hostName") && js.ContainsKey("hostIp"))
                        {
                            if (Properties.Settings.Default.FavoriteDeviceList.Any(h => h.Uid == uid))
                            {
                                isFavorite = true;
                            }

                            // The port always comes from Config.hostPort, never from the datagram.
                            OnUdpCallback(new Host
                            {
                                Name = js["hostName"].ToString(), IPv4 = js["hostIp"].ToString(),
                                Port = Config.hostPort, IPSource = "from LabelHostIp", IsFavorite = isFavorite, Uid = uid
                            });
                        }
                        else if (js.ContainsKey("type") && js["type"].ToString() == "instashare2" && js.ContainsKey("name"))
                        {
                            if (Properties.Settings.Default.FavoriteDeviceList.Any(h => h.Uid == uid))
                            {
                                isFavorite = true;
                            }

                            // This form carries no IP field, so the address comes from the
                            // datagram's source endpoint.
                            OnUdpCallback(new Host
                            {
                                Name = js["name"].ToString(), IPv4 = remoteEP.Address.ToString(),
                                Port = Config.hostPort, IPSource = "from TypeInstaShare2 remoteEP", IsFavorite = isFavorite, Uid = uid
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    // A parse error is logged and the next receive still starts below, so one bad
                    // datagram does not stop listening.
                    Log.srvlog.Error(e.Message);
                }

                // Re-arming here is what keeps reception going. An exception before this point,
                // such as one from EndReceive, ends the chain.
                _udp.BeginReceive(ReceiveCallback, _udp);
            }
            catch (Exception e)
            {
                Log.srvlog.Debug(e.Message);
            }
        }
    }
}
