using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LormeLix.Properties;
using Xunit;

namespace LormeLix.Tests
{
    /// <summary>
    /// UDP discovery on 127.0.0.1: the announcement listener and the search broadcast, whose
    /// address is pointed at this machine.
    /// </summary>
    public class DiscoveryTests
    {
        private static int FreeUdpPort()
        {
            // Port 0 lets the system pick a free port, which is released when the probe is
            // disposed so the code under test can bind it.
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        private static Host Next(BlockingCollection<Host> hosts)
        {
            // The 5-second limit makes a lost datagram fail the test instead of hanging it.
            Assert.True(hosts.TryTake(out Host host, 5000));
            return host;
        }

        [Fact]
        public void ListenerTurnsADatagramIntoAHost()
        {
            Config.udpListenerPort = FreeUdpPort();
            var hosts = new BlockingCollection<Host>();
            var listener = new UdpListener { OnUdpCallback = hosts.Add };
            listener.Start();
            try
            {
                using var sender = new UdpClient();
                byte[] name = Encoding.UTF8.GetBytes("Room 7");
                // The datagram carries only the name, so the address has to come from the sender
                // and the port from Config.hostPort.
                sender.Send(name, name.Length, new IPEndPoint(IPAddress.Loopback, Config.udpListenerPort));

                Host host = Next(hosts);
                Assert.Equal("Room 7", host.Name);
                Assert.Equal("127.0.0.1", host.IPv4);
                Assert.Equal(Config.hostPort, host.Port);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task BroadcastRequestAndBothReplyShapes()
        {
            using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Config.udpBroadcastAddress = "127.0.0.1";
            Config.udpBroadcastPort = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
            // Config and Settings are static and shared, so this favourite is cleared again in
            // finally.
            Settings.Default.FavoriteDeviceList.Add(new Host { Name = "Saved", Uid = "uid-1" });
            var hosts = new BlockingCollection<Host>();
            var broadcast = new UdpBroadcast { OnUdpCallback = hosts.Add };
            broadcast.Start();
            try
            {
                UdpReceiveResult request = await receiver.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
                Assert.NotEmpty(request.Buffer);
                // The receivers' type tag is the product name as the tray text spells it.
                string type = Config.NotifyIcon_Text.Replace(" ", "").ToLowerInvariant();
                foreach (string reply in new[]
                {
                    "{\"hostName\":\"Room A\",\"hostIp\":\"127.0.0.9\",\"uid\":\"uid-1\"}",
                    "{\"type\":\"" + type + "\",\"name\":\"Room B\"}"
                })
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    // Replies go back to the endpoint the request came from, where the broadcaster
                    // listens.
                    receiver.Send(bytes, bytes.Length, request.RemoteEndPoint);
                }

                Host first = Next(hosts);
                Assert.Equal(("Room A", "127.0.0.9", "uid-1", true), (first.Name, first.IPv4, first.Uid, first.IsFavorite));
                Host second = Next(hosts);
                // This reply has no hostIp, so the address comes from the sender, and with no uid
                // it cannot match a favourite.
                Assert.Equal(("Room B", "127.0.0.1", "", false), (second.Name, second.IPv4, second.Uid, second.IsFavorite));
                Assert.Equal(Config.hostPort, second.Port);
                Assert.Empty(hosts);
            }
            finally
            {
                broadcast.Stop();
                Settings.Default.FavoriteDeviceList.Clear();
            }
        }
    }
}
