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
    }
}
