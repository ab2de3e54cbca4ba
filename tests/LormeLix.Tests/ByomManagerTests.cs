using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using FFmpeg.AutoGen;
using Xunit;

namespace LormeLix.Tests
{
    public class ByomManagerTests
    {
        [Fact]
        public void ReceiverCameraStreamSentAtOpenIsDecoded()
        {
            // FFmpeg.AutoGen 7.1 binds FFmpeg 7 beside the program; take the system's libraries
            // instead, and where they are Debian bookworm's FFmpeg 5.1 (.ci/run installs them),
            // their majors: the calls and the AVPacket/AVFrame fields the decoder uses are the same.
            ffmpeg.RootPath = string.Empty;
            if (!NativeLibrary.TryLoad("libavcodec.so.61", out _))
            {
                ffmpeg.LibraryVersionMap["avcodec"] = 59;
                ffmpeg.LibraryVersionMap["avutil"] = 57;
                ffmpeg.LibraryVersionMap["swresample"] = 4;
                ffmpeg.LibraryVersionMap["swscale"] = 6;
            }
            // Two access units (SPS, PPS and an IDR slice; then a P slice) of a 64x48 baseline
            // stream whose picture is solid RGB (50, 100, 200): BT.601 Y 99, U 179, V 99.
            byte[] first =
            {
                0x00, 0x00, 0x00, 0x01, 0x67, 0x42, 0xC0, 0x0A, 0xDA, 0x11, 0xEC, 0x04, 0x40, 0x00, 0x00, 0x03,
                0x00, 0x40, 0x00, 0x00, 0x0C, 0xA3, 0xC4, 0x89, 0xA8, 0x00, 0x00, 0x00, 0x01, 0x68, 0xCE, 0x0F,
                0xC8, 0x00, 0x00, 0x01, 0x65, 0x88, 0x84, 0x3A, 0x11, 0x8A, 0x00, 0x02, 0x0D, 0xB1, 0xC0, 0x00,
                0x41, 0x72, 0x38, 0x00, 0x08, 0x13, 0xC9, 0xC9, 0xC9, 0xD7, 0x5D, 0x75, 0xD7, 0x5D, 0x75, 0xE0,
            };
            byte[] second = { 0x00, 0x00, 0x00, 0x01, 0x41, 0x9A, 0x20, 0x3E, 0x86, 0xC0 };

            // The receiver's camera socket streams as soon as the connection opens.
            int port = NetworkServiceTests.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                WebSocket socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                await socket.SendAsync(first, WebSocketMessageType.Binary, true, CancellationToken.None);
                await socket.SendAsync(second, WebSocketMessageType.Binary, true, CancellationToken.None);
                await socket.ReceiveAsync(new byte[16], CancellationToken.None);
            });

            var pictures = new BlockingCollection<(int Width, int Height, int OffColour)>();
            var manager = new ByomManager();
            manager.CreateDecoder(ByomManager.ByomSourceType.Camera);
            manager.DecoderCallback += (y, u, v, strideY, strideU, strideV, width, height) =>
            {
                int offColour = 0;
                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        offColour += Off(Marshal.ReadByte(y, row * strideY + col), 99)
                            + Off(Marshal.ReadByte(u, row / 2 * strideU + col / 2), 179)
                            + Off(Marshal.ReadByte(v, row / 2 * strideV + col / 2), 99);
                    }
                }
                pictures.Add((width, height, offColour));
            };
            manager.Connect(ByomManager.ByomSourceType.Camera, "127.0.0.1", port);
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    Assert.True(pictures.TryTake(out var picture, 5000));
                    Assert.Equal((64, 48, 0), picture);
                }
            }
            finally
            {
                manager.CloseTcpClient(ByomManager.ByomSourceType.Camera);
            }

            static int Off(byte value, int expected) => Math.Abs(value - expected) > 2 ? 1 : 0;
        }
    }
}
