using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LormeLix.Tests
{
    /// <summary>
    /// The control channel against a TcpListener on 127.0.0.1 that plays the receiver.
    /// </summary>
    public class SocketClientServiceTests : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly BlockingCollection<string> _received = new BlockingCollection<string>();
        private readonly TaskCompletionSource<object> _error = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        private SocketClientService _client;
        private NetworkStream _peer;

        public SocketClientServiceTests()
        {
            // A 100 ms heartbeat keeps both the heartbeat test and the silence timeout well inside
            // the 5 s waits. The value is static and set for every test.
            Config.heartbeatMs = 100;
            _listener.Start();
        }

        private async Task ConnectAsync()
        {
            _client = new SocketClientService("127.0.0.1", (ushort)((IPEndPoint)_listener.LocalEndpoint).Port);
            _client.OnConnect = _client.OnConnectFail = _client.OnSend = _client.OnServerDown = (c, m) => { };
            _client.OnReceive = (c, m) => _received.Add((string)m);
            _client.OnError = (c, m) => _error.TrySetResult(m);
            _client.Start();
            _peer = (await _listener.AcceptTcpClientAsync()).GetStream();
        }

        /// <summary>
        /// Each chunk is decoded on its own, so expected should be ASCII. Gives up with
        /// OperationCanceledException after 5 s.
        /// </summary>
        private async Task<string> ReadUntilAsync(string expected)
        {
            var text = new StringBuilder();
            var buffer = new byte[256];
            using var cts = new CancellationTokenSource(5000);
            while (!text.ToString().Contains(expected))
            {
                int n = await _peer.ReadAsync(buffer, cts.Token);
                text.Append(Encoding.UTF8.GetString(buffer, 0, n));
            }
            return text.ToString();
        }

        private async Task WriteAsync(byte[] bytes)
        {
            await _peer.WriteAsync(bytes);
            await _peer.FlushAsync();
        }

        private string NextReceived()
        {
            Assert.True(_received.TryTake(out string line, 5000));
            return line;
        }

        [Fact]
        public async Task LinesTravelFramedByNewline()
        {
            await ConnectAsync();

            _client.Send("{\"type\":\"test\"}", SocketClientService.InfoType.Command);
            Assert.Contains("{\"type\":\"test\"}\n", await ReadUntilAsync("{\"type\":\"test\"}\n"));

            await WriteAsync(Encoding.UTF8.GetBytes("{\"type\":\"reply\"}\n"));
            Assert.Equal("{\"type\":\"reply\"}", NextReceived());
        }

        [Fact]
        public async Task LineSplitInsideACharacterArrivesWhole()
        {
            await ConnectAsync();
            // U+6EAB takes 3 bytes in UTF-8, so the split at 3 sends "a" plus 2 of those bytes,
            // and the second write carries the third.
            byte[] line = Encoding.UTF8.GetBytes("a\u6eab b\n");

            await WriteAsync(line.AsSpan(0, 3).ToArray());
            // The pause makes the two halves arrive as separate reads.
            await Task.Delay(100);
            await WriteAsync(line.AsSpan(3).ToArray());

            Assert.Equal("a\u6eab b", NextReceived());
        }

        [Fact]
        public async Task AnsweredHeartbeatKeepsTheLink()
        {
            await ConnectAsync();
            var acks = Task.Run(async () =>
            {
                // Eight acks at a 100 ms heartbeat keep the link answered for about 800 ms.
                for (int i = 0; i < 8; i++)
                {
                    await ReadUntilAsync("hi\n");
                    await WriteAsync(Encoding.UTF8.GetBytes("ack\n"));
                }
            });

            await acks;

            Assert.False(_error.Task.IsCompleted);
        }

        [Fact]
        public async Task SilentPeerRaisesOnError()
        {
            await ConnectAsync();

            // Nothing answers the heartbeat here, so OnError must fire within 5 s.
            Assert.Same(_error.Task, await Task.WhenAny(_error.Task, Task.Delay(5000)));
        }

        public void Dispose()
        {
            // _client and _peer are null when ConnectAsync never ran.
            _client?.Stop();
            _peer?.Dispose();
            _listener.Stop();
        }
    }
}
