/*
 * Listens on Config.udpListenerPort and reports each datagram's sender as a Host, named by
 * decoding the payload as UTF-8.
 */
using System;
using System.Net.Sockets;
using System.Text;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public class UdpListener
    {
        public Action<Host> OnUdpCallback;

        private UdpClient _listener;

        /// <summary>
        /// Start returns to its caller at the first await, and the receive loop keeps running on
        /// later completions.
        /// </summary>
        public async void Start()
        {
            Log.srvlog.Debug("Start UDP Listener");

            try
            {
                _listener = new UdpClient(Config.udpListenerPort);
                
                // The loop ends only when something throws, for example when Stop closes the
                // socket; the exception is logged at debug level.
                while(true)
                {
                    UdpReceiveResult result = await _listener.ReceiveAsync();

                    Byte[] receiveBytes = result.Buffer;
                    
                    OnUdpCallback(new Host
                    {
                        Name = Encoding.UTF8.GetString(receiveBytes, 0, receiveBytes.Length),
                        IPv4 = result.RemoteEndPoint.Address.ToString(),
                        Port = Config.hostPort
                    });
                }
            }
            catch (Exception e)
            {
                Log.srvlog.Debug("UdpException: " + e.Message);
            }
        }

        public void Stop()
        {
            _listener.Close();
            _listener.Dispose();
        }
    }
}
