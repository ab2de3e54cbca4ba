using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Lennox.LibYuvSharp;
using Xunit;

namespace LormeLix.Tests
{
    public class MediaConversionTests
    {
        [Fact]
        public unsafe void I420FrameConvertsToBgraAndBgrRows()
        {
            // A 4x2 frame: the left 2x2 block is BT.601 red (Y 81, U 90, V 240), the right one
            // white (Y 235, U 128, V 128). The Y rows carry 4 bytes of padding.
            byte[] y = { 81, 81, 235, 235, 0, 0, 0, 0, 81, 81, 235, 235, 0, 0, 0, 0 };
            byte[] u = { 90, 128 };
            byte[] v = { 240, 128 };
            var argb = new byte[4 * 2 * 4];
            var rgb24 = new byte[4 * 2 * 3];

            fixed (byte* py = y, pu = u, pv = v, pargb = argb, prgb = rgb24)
            {
                Assert.Equal(0, LibYuv.I420ToARGB(py, 8, pu, 2, pv, 2, pargb, 4 * 4, 4, 2));
                Assert.Equal(0, LibYuv.I420ToRGB24(py, 8, pu, 2, pv, 2, prgb, 4 * 3, 4, 2));
            }

            for (int row = 0; row < 2; row++)
            {
                Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 0, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 },
                    argb[(row * 16)..(row * 16 + 16)]);
                Assert.Equal(new byte[] { 0, 0, 255, 0, 0, 255, 255, 255, 255, 255, 255, 255 },
                    rgb24[(row * 12)..(row * 12 + 12)]);
            }
        }

        [Fact]
        public void H264StreamDecodesToI420Pictures()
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
            var pictures = new List<(int Width, int Height, int OffColour)>();

            using (var decoder = new FFmpegDecoder(AVCodecID.AV_CODEC_ID_H264))
            {
                decoder.YUVCallback = (y, u, v, strideY, strideU, strideV, width, height) =>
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
                decoder.Decode(first);
                decoder.Decode(second);
            }

            Assert.Equal(new[] { (64, 48, 0), (64, 48, 0) }, pictures);

            static int Off(byte value, int expected) => Math.Abs(value - expected) > 2 ? 1 : 0;
        }
    }
}
