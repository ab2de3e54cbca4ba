// Test-only stand-in for System.Windows.Media.Color, Colors and ColorConverter (WPF's
// PresentationCore), with only what Config's initialiser reads.
using System.Globalization;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color Orange => Color.FromArgb(0xff, 0xff, 0xa5, 0x00);
    }

    public class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            // "#RRGGBB" and "#AARRGGBB" are both accepted.
            uint argb = uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber);
            // Without alpha, the colour is made opaque, e.g. "#ffa500" gives 0xffffa500.
            if (value.Length == 7)
            {
                argb |= 0xff000000;
            }
            // Each byte cast keeps the low 8 bits of its shift, giving A, R, G, B in that order.
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}
