// Stands in for Lennox.LibYuvSharp.LibYuv, the .NET binding of libyuv's planar-to-packed
// converters, which no registry serves. Only the two conversions the program calls are here,
// done in C# with libyuv's conventions: I420 is BT.601 limited range, "ARGB" is stored as
// B,G,R,A bytes and "RGB24" as B,G,R bytes, and the result is 0, or -1 for invalid arguments
// such as a negative height.
namespace Lennox.LibYuvSharp
{
    public static unsafe class LibYuv
    {
        public static int I420ToARGB(byte* src_y, int src_stride_y, byte* src_u, int src_stride_u, byte* src_v, int src_stride_v,
            byte* dst_argb, int dst_stride_argb, int width, int height)
        {
            return I420ToPacked(src_y, src_stride_y, src_u, src_stride_u, src_v, src_stride_v, dst_argb, dst_stride_argb, width, height, 4);
        }

        public static int I420ToRGB24(byte* src_y, int src_stride_y, byte* src_u, int src_stride_u, byte* src_v, int src_stride_v,
            byte* dst_rgb24, int dst_stride_rgb24, int width, int height)
        {
            return I420ToPacked(src_y, src_stride_y, src_u, src_stride_u, src_v, src_stride_v, dst_rgb24, dst_stride_rgb24, width, height, 3);
        }

        private static int I420ToPacked(byte* srcY, int strideY, byte* srcU, int strideU, byte* srcV, int strideV,
            byte* dst, int dstStride, int width, int height, int bytesPerPixel)
        {
            if (srcY == null || srcU == null || srcV == null || dst == null || width <= 0 || height <= 0)
            {
                return -1;
            }

            for (int row = 0; row < height; row++)
            {
                byte* y = srcY + row * strideY;
                byte* u = srcU + (row >> 1) * strideU;
                byte* v = srcV + (row >> 1) * strideV;
                byte* d = dst + row * dstStride;
                for (int x = 0; x < width; x++)
                {
                    // BT.601 studio range in 8-bit fixed point:
                    // R = 1.164(Y-16) + 1.596(V-128), G = 1.164(Y-16) - 0.391(U-128) - 0.813(V-128),
                    // B = 1.164(Y-16) + 2.018(U-128).
                    int c = 298 * (y[x] - 16) + 128;
                    int du = u[x >> 1] - 128;
                    int dv = v[x >> 1] - 128;
                    d[0] = Clamp((c + 516 * du) >> 8);
                    d[1] = Clamp((c - 100 * du - 208 * dv) >> 8);
                    d[2] = Clamp((c + 409 * dv) >> 8);
                    if (bytesPerPixel == 4)
                    {
                        d[3] = 255;
                    }
                    d += bytesPerPixel;
                }
            }
            return 0;
        }

        private static byte Clamp(int value)
        {
            return (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
        }
    }
}
