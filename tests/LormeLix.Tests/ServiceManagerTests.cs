using System;
using System.Net;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LormeLix.Tests
{
    /// <summary>
    /// The network test's port probes against listeners on 127.0.0.1. ServiceManager's constructor
    /// opens a Direct3D device and a WPF window, so the probes run on an instance made without it;
    /// they read none of the fields it sets. UdpTest and HttpTest bind the very port they probe
    /// (the probed one, and 20002), so no host on this machine can answer them; OnClientReceive's
    /// hostInfo and castRequest handling runs on the WPF dispatcher.
    /// </summary>
    public class ServiceManagerTests
    {
        private static Task<bool> Probe(string name, params object[] args)
        {
            var manager = (ServiceManager)RuntimeHelpers.GetUninitializedObject(typeof(ServiceManager));
            MethodInfo method = typeof(ServiceManager).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return (Task<bool>)method.Invoke(manager, args);
        }

        /// <summary>Accepts one connection and hands its stream to the host's behaviour.</summary>
        private static (int port, Task host) TcpHost(System.Func<NetworkStream, Task> behaviour)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task host = Task.Run(async () =>
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                await behaviour(client.GetStream());
                listener.Stop();
            });
            return (port, host);
        }

        [Fact]
        public async Task TcpProbePassesWhenTheHostAcknowledgesTheGreeting()
        {
            var (port, host) = TcpHost(async stream =>
            {
                var buffer = new byte[16];
                int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                Assert.Equal(Config.socketHi + "\n", Encoding.UTF8.GetString(buffer, 0, read));
                byte[] ack = Encoding.UTF8.GetBytes(Config.socketAck);
                await stream.WriteAsync(ack, 0, ack.Length);
            });

            Assert.True(await Probe("TcpTest", "127.0.0.1", port, true));
            await host;
        }

        [Fact]
        public async Task TcpProbeFailsWhenTheHostClosesWithoutAnAck()
        {
            var (port, host) = TcpHost(async stream =>
            {
                await stream.ReadAsync(new byte[16], 0, 16);
            });

            Assert.False(await Probe("TcpTest", "127.0.0.1", port, true));
            await host;
        }

        /// <summary>
        /// A WebSocket host that takes one connection and, if told to, echoes the first message at
        /// once. The host is .NET's own: WebSocketSharp's server, too, hands a message that arrives
        /// while it still opens to a delegate's BeginInvoke, which .NET does not support.
        /// </summary>
        private static (HttpListener listener, int port) WebSocketHost(bool answer)
        {
            int port = NetworkServiceTests.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                System.Net.WebSockets.WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                var buffer = new byte[64];
                var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (answer)
                {
                    await socket.SendAsync(new ArraySegment<byte>(buffer, 0, received.Count), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            });
            return (listener, port);
        }

        [Fact]
        public async Task WebSocketProbePassesWhenTheHostAnswers()
        {
            var (server, port) = WebSocketHost(true);
            try
            {
                Assert.True(await Probe("WebsocketTest", "127.0.0.1", port));
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public async Task WebSocketProbeFailsWhenTheHostOpensButNeverAnswers()
        {
            int timeout = Config.ScanPortTimeout;
            Config.ScanPortTimeout = 1000;
            var (server, port) = WebSocketHost(false);
            try
            {
                Assert.False(await Probe("WebsocketTest", "127.0.0.1", port));
            }
            finally
            {
                server.Close();
                Config.ScanPortTimeout = timeout;
            }
        }
    }
}
